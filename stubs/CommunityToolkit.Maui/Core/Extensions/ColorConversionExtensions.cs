// Stands in for CommunityToolkit.Maui.Core.Extensions.ColorConversionExtensions: a colour with one channel replaced.
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Core.Extensions;

public static class ColorConversionExtensions
{
    public static Color WithRed(this Color baseColor, double newR) =>
        Color.FromRgba(Channel(newR, nameof(newR)), baseColor.Green, baseColor.Blue, baseColor.Alpha);

    public static Color WithGreen(this Color baseColor, double newG) =>
        Color.FromRgba(baseColor.Red, Channel(newG, nameof(newG)), baseColor.Blue, baseColor.Alpha);

    public static Color WithBlue(this Color baseColor, double newB) =>
        Color.FromRgba(baseColor.Red, baseColor.Green, Channel(newB, nameof(newB)), baseColor.Alpha);

    private static double Channel(double value, string name) =>
        value is < 0 or > 1 ? throw new ArgumentOutOfRangeException(name, "Value must be between 0 and 1") : value;
}
