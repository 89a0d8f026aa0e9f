/*
 * A message that carries the TokenInfo chosen as the active token; the token is fixed at
 * construction and read through GetSelectedToken.
 */
using Tokens.Models;

namespace AuthenticationClient.Helpers.Messages;

public class AppActiveTokenChangedMessage
{
    private TokenInfo selectedToken;
    public AppActiveTokenChangedMessage(TokenInfo selectedToken)
    {
        this.selectedToken = selectedToken;
    }
    public TokenInfo GetSelectedToken()
    {
        return selectedToken;
    }
}
