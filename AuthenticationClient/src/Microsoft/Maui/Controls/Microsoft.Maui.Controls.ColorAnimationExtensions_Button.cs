/*
 * Animates a Button's text color toward a target by committing one Animation that holds four child
 * animations, one per RGBA channel, all spanning the full duration. Each child starts from its
 * channel value at build time and, on every tick, rebuilds TextColor with only its channel
 * replaced, so the channels move together. The returned task completes with true when the
 * animation finishes, or with false if building or committing throws ArgumentException.
 */
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

internal static class ColorAnimationExtensions_Button
{
	public static Task<bool> TextColorTo(this Button element, Color color, uint rate = 16, uint length = 250, Easing? easing = null)
	{
		ArgumentNullException.ThrowIfNull(element);
		ArgumentNullException.ThrowIfNull(color);
		if (element is not ITextStyle)
			throw new ArgumentException($"Element must implement {nameof(ITextStyle)}", nameof(element));

		// A null TextColor would leave the channel getters below with nothing to read, so it
		// starts from transparent.
		element.TextColor ??= Colors.Transparent;
		var animationCompletionSource = new TaskCompletionSource<bool>();
		try
		{
			var animation = new Animation();
			animation.Add(0, 1, element.getTextRedAnimation(color.Red));
			animation.Add(0, 1, element.getTextGreenAnimation(color.Green));
			animation.Add(0, 1, element.getTextBlueAnimation(color.Blue));
			animation.Add(0, 1, element.getTextAlphaColorAnimation(color.Alpha));

			// The finished callback ignores both of its arguments and always resolves the task
			// with true.
			animation.Commit(element, nameof(TextColorTo), rate, length, easing, (_, _) => animationCompletionSource.SetResult(true));
		}
		catch (ArgumentException)
		{
			animationCompletionSource.SetResult(false);
		}

		return animationCompletionSource.Task;
	}

	internal static Animation getTextRedAnimation(this Button element, float targetRed)
	{
		return new Animation(v =>
		{
			element.TextColor = element.TextColor.WithRed(v);
		}, element.TextColor.Red, targetRed);
	}

	internal static Animation getTextGreenAnimation(this Button element, float targetGreen)
		=> new(v => element.TextColor = element.TextColor.WithGreen(v), element.TextColor.Green, targetGreen);

	internal static Animation getTextBlueAnimation(this Button element, float targetBlue)
		=> new(v => element.TextColor = element.TextColor.WithBlue(v), element.TextColor.Blue, targetBlue);

	internal static Animation getTextAlphaColorAnimation(this Button element, float targetAlpha)
		=> new(v => element.TextColor = element.TextColor.WithAlpha((float)v), element.TextColor.Alpha, targetAlpha);
}
