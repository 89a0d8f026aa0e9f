using Common.Helpers;

namespace AuthenticationClient.Platforms.MacCatalyst.Helpers;

/// <summary>
/// The operating system as the authentication service is told it: macOS and its version.
/// </summary>
public class PlatformHelper : IPlatformHelper
{
    private const string MacOSName = "macOS";

    public string OSName => MacOSName;

    public string OSVersion => Environment.OSVersion.Version.ToString();
}
