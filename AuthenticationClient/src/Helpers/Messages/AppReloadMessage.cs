/*
 * An empty message class that carries no data; only its type tells it apart.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace AuthenticationClient.Helpers.Messages;

public class AppReloadMessage
{
    public AppReloadMessage()
    {
    }
}
