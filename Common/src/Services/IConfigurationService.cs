/*
 * Declares configuration calls: version check, configuration fetch, user messages and clearing the
 * trust list.
 */
using Common.Models.Api;

namespace Common.Services;

public interface IConfigurationService
{
    void ClearTrustList();

    Task<CheckVersionResult> CheckVersionInfoAsync();

    Task<GetConfigurationResult> GetConfigurationAsync();

    Task<List<UserMessage>?> GetMessagesAsync();
}
