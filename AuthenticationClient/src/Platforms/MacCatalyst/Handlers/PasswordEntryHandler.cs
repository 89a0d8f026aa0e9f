using Microsoft.Maui.Handlers;

namespace AuthenticationClient.Platforms.MacCatalyst.Handlers;

/// <summary>
/// The handler MauiProgram registers for every Entry, the PIN entries included.
/// </summary>
public class PasswordEntryHandler : EntryHandler
{
}
