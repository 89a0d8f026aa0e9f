using Common.Models.Api;
using Common.Services;

namespace AuthenticationClient.Helpers;

/// <summary>
/// Keeps the server messages a user chose not to see again, per card. The stored dictionary maps a
/// message hash to the serial number of the card it was hidden for.
/// </summary>
public class UserMessageHelper
{
    private readonly IPreferencesService preferencesService;

    public UserMessageHelper(IPreferencesService preferencesService)
    {
        this.preferencesService = preferencesService;
    }

    /// <summary>
    /// Returns the messages not hidden for this card, in their original order.
    /// </summary>
    public async Task<List<UserMessage>> FilterMessagesAsync(string tokenSerial, List<UserMessage> userMessages)
    {
        Dictionary<string, string> hiddenMessageHashes = await preferencesService.GetTokenHiddenMessageHashesAsync() ?? new Dictionary<string, string>();

        return userMessages
            .Where(userMessage => !(hiddenMessageHashes.TryGetValue(userMessage.GetHash(), out string? hiddenForToken) && hiddenForToken == tokenSerial))
            .ToList();
    }

    /// <summary>
    /// Adds the messages marked DoNotShow to the stored hashes for this card. Others are left as
    /// they are.
    /// </summary>
    public async Task SaveHiddenMessageHashesAsync(string tokenSerial, List<UserMessage>? userMessages)
    {
        if (userMessages is null)
        {
            return;
        }

        Dictionary<string, string> hiddenMessageHashes = await preferencesService.GetTokenHiddenMessageHashesAsync() ?? new Dictionary<string, string>();

        foreach (UserMessage userMessage in userMessages.Where(userMessage => userMessage.DoNotShow))
        {
            hiddenMessageHashes[userMessage.GetHash()] = tokenSerial;
        }

        await preferencesService.SetTokenHiddenMessageHashesAsync(hiddenMessageHashes);
    }
}
