namespace Common.Helpers;

/// <summary>
/// Gives shared code the platform's IPlatformHelper, which the app stores in Current at startup.
/// </summary>
public static class PlatformHelper {
    public static IPlatformHelper Current { get; set; }

    public static string OSName => Current.OSName;

    public static string OSVersion => Current.OSVersion;
}
