/*
 * A message class without data or members beyond an empty constructor.
 */
namespace AuthenticationClient.Helpers.Messages;

public class AppLinkRequestReceivedMessage
{
    public AppLinkRequestReceivedMessage()
    {
    }
}
