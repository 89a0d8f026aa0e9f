namespace AuthenticationClient.Resources.Strings;

/// <summary>
/// Text of the close button on popovers.
/// </summary>
public static class CloseTextResources
{
    public const string Close = "Close";
}
