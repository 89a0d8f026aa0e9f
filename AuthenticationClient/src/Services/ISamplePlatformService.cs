namespace AuthenticationClient.Services
{
    /// <summary>
    /// Implemented once per platform under Platforms.
    /// </summary>
    public interface ISamplePlatformService
    {
        string PublicMethod(string input);
    }
}
