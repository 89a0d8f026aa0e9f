using Tokens.Implementations;
using Tokens.Models;

namespace Tokens.Services;

/// <summary>
/// Finds the cards behind the PKCS#11 libraries the settings name and tells when a card comes or goes.
/// </summary>
public interface ICardManagementService
{
    /// <summary>
    /// Whether at least one PKCS#11 library was loaded by Initialize.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Raised on a background thread when a card is inserted or removed.
    /// </summary>
    event EventHandler TokensChanged;

    void Initialize();

    /// <summary>
    /// The cards present; with refresh false, the list as last read.
    /// </summary>
    List<IToken> GetAvailableTokens(bool refresh);

    /// <summary>
    /// The readers (slots); with tokenPresent true only those holding a card.
    /// </summary>
    List<ReaderInfo> GetAvailableReaders(bool tokenPresent);
}
