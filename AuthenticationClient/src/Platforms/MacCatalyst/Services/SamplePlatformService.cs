using AuthenticationClient.Platforms.Services;
using AuthenticationClient.Services;

// SampleSharedService looks the platform service up through DependencyService.
[assembly: Dependency(typeof(SamplePlatformService))]

namespace AuthenticationClient.Platforms.Services
{
    /// <summary>
    /// The Mac Catalyst side of the sample service.
    /// </summary>
    public class SamplePlatformService : ISamplePlatformService
    {
        private const string PlatformName = "MacCatalyst";

        public string PublicMethod(string input)
        {
            return $"{input} ({PlatformName})";
        }
    }
}
