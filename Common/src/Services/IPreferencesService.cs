/*
 * Declares stored app preferences as getter and setter pairs. Every setter reports success as
 * Task<bool>, and RemoveTrustedServers is the only synchronous member.
 */
namespace Common.Services
{
    public interface IPreferencesService
    {
        Task<string?> GetConfigurationHashAsync();
        Task<bool> SetConfigurationHashAsync(string hashValue);
        /// <summary>
        /// Both lengths travel together as one tuple and are read and written as a pair.
        /// </summary>
        Task<(ushort minPinLength, ushort maxPinLength)> GetPinCodeLengthsAsync();
        Task<bool> SetPinCodeLengthsAsync((ushort minPinLength, ushort maxPinLength) pinCodeValues);
        bool RemoveTrustedServers();
        Task<List<string>> GetTrustedCertificatesAsync();
        Task<bool> SetTrustedCertificatesAsync(List<string> certs);
        /// <summary>
        /// Read as a TimeSpan but written as a string by SetCertExpirationNoticeAsync, like the
        /// configuration expiration timespan below.
        /// </summary>
        Task<TimeSpan> GetCertExpirationNoticeAsync();
        Task<bool> SetCertExpirationNoticeAsync(string value);
        /// <summary>
        /// Write-only here: no getter for the configuration signature is declared.
        /// </summary>
        Task<bool> SetConfigSignatureAsync(string signature);
        Task<TimeSpan> GetConfigurationExpirationTimespanAsync();
        Task<bool> SetConfigurationExpirationTimespanAsync(string value);
        Task<DateTime> GetConfigurationLastRetrievalDatetimeAsync();
        Task<bool> SetConfigurationLastRetrievalDatetimeAsync(DateTime value);
        Task<bool> GetMenuEnvironmentSwitcherStateAsync();
        Task<bool> SetMenuEnvironmentSwitcherStateAsync(bool isActive);
        Task<string?> GetActiveEnvironmentAsync();
        Task<bool> SetActiveEnvironmentAsync(string environment);
        Task<bool> GetDebugginModeEnabledAsync();
        Task<bool> SetDebugginModeEnabledAsync(bool enabled);
        Task<bool> SetTokenHiddenMessageHashesAsync(Dictionary<string, string> hiddenMessageHashes);
        /// <summary>
        /// May read back as null, as may the configuration hash, the active environment and the
        /// hidden token ids.
        /// </summary>
        Task<Dictionary<string, string>?> GetTokenHiddenMessageHashesAsync();
        Task<bool> SetHiddenExpiringTokenIdsAsync(HashSet<string> tokenIds);
        Task<HashSet<string>?> GetHiddenExpiringTokenIdsAsync();
    }
}
