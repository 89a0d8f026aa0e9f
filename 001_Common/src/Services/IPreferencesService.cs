using Common.Models;

namespace Common.Services
{
    public interface IPreferencesService
    {
        Task InitAsync();
        Task<string?> RetrieveCertificateAsync();
        Task<bool> StoreCertificateAsync(string certificate, uint signCount = 0);
        Task<bool> RemoveCertificateAsync(bool keepKeyPair = false);
        Task<CertMetaData> GetCertMetaDataAsync();
        Task<bool> StoreCertMetaData(CertMetaData metaData);
        Task<bool> EnsureCertficateAsync();
        Task<string> GetCredentialIdAsync();
        Task<uint> GetCredentialNextSignatureCount();
        Task<string?> GetConfigurationHashAsync();
        Task<bool> SetConfigurationHashAsync(string hashValue);
        Task<(ushort minPinLength, ushort maxPinLength)> GetPinCodeLengthsAsync();
        Task<bool> SetPinCodeLengthsAsync((ushort minPinLength, ushort maxPinLength) pinCodeValues);
        bool RemoveTrustedServers();
        Task<List<string>> GetTrustedCertificatesAsync();
        Task<bool> SetTrustedCertificatesAsync(List<string> certs);
        Task<TimeSpan> GetCertExpirationNoticeAsync();
        Task<bool> SetCertExpirationNoticeAsync(string value);
        Task<string?> GetConfigSignatureAsync();
        Task<bool> SetConfigSignatureAsync(string signature);
        Task<TimeSpan> GetConfigurationExpirationTimespanAsync();
        Task<bool> SetConfigurationExpirationTimespanAsync(string value);
        Task<DateTime> GetConfigurationLastRetrievalDatetimeAsync();
        Task<bool> SetConfigurationLastRetrievalDatetimeAsync(DateTime value);
        Task<string> GetAppInstanceIdAsync();
        Task<string> GetClientSecretAsync();
        string GenerateClientSecret();
        Task<bool> SetClientSecretAsync(string clientSecret);
        bool RemoveClientSecret();
        Task<string> GetInstanceIdAsync();
        string GenerateInstanceId();
        Task<bool> SetInstanceIdAsync(string instanceId);
        bool RemoveInstanceId();
        Task<string> GetAuthSecretPrivateAsync();
        Task<bool> SetAuthSecretPrivateAsync(string privateKey);
        Task<string> GetBiometricAuthSecretPrivateAsync();
        Task<bool> SetBiometricAuthSecretPrivateAsync(string privateKey);
        Task<bool> SetHiddenMessageHashesAsync(Dictionary<string, DateTime> messages);
        Task<Dictionary<string, DateTime>?> GetHiddenMessageHashesAsync();
        Task<bool> RemoveHiddenMessageHashesAsync();
        Task<(bool isActive, bool isRegistred, string? jwt)> GetBiometricsActivationStatusAsync();
        Task<bool> SetBiometricsActivationStatusAsync((bool isActive, bool isRegistred, string? jwt) biometricsActivationStatus);
        Task<string> GetSavedBiometricsStateHash();
        Task<bool> SetSavedBiometricsStateHash(string stateHash);
        bool RemoveSavedBiometricsStateHash();
        Task<bool> GetMenuEnvironmentSwitcherStateAsync();
        Task<bool> SetMenuEnvironmentSwitcherStateAsync(bool isActive);
        Task<string?> GetActiveEnvironmentAsync();
        Task<bool> SetActiveEnvironmentAsync(string environment);
        Task<bool> GetDebugginModeEnabledAsync();
        Task<bool> SetDebugginModeEnabledAsync(bool enabled);
        Task<bool> SetTokenHiddenMessageHashesAsync(Dictionary<string, string> hiddenMessageHashes);
        Task<Dictionary<string, string>?> GetTokenHiddenMessageHashesAsync();
        Task<bool> SetHiddenExpiringTokenIdsAsync(HashSet<string> tokenId);
        Task<HashSet<string>?> GetHiddenExpiringTokenIdsAsync();
    }
}
