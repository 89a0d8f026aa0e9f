using Common.Models.Api;

namespace Common.Services;

public interface IConfigurationService
{
    void ClearTrustList();

    Task<CheckVersionResult> CheckVersionInfoAsync();

    Task<GetConfigurationResult> GetConfigurationAsync();

    Task<List<UserMessage>?> GetMessagesAsync();

    Task<CheckPinCodeResult> CheckPinCodeAsync(string pinClientHashed, CancellationToken cancellationToken);

    Task<UpdatePinCodeResult> UpdatePinCodeAsync(string pinClientHashed, string newPinClientHashed, CancellationToken cancellationToken);

    Task<bool> UpdateBiometricAuthSecretAsync(string pinClientHashed, string pinServerHashed, CancellationToken cancellationToken);
}
