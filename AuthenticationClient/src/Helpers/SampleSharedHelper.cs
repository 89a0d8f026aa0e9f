namespace AuthenticationClient.Helpers;

/// <summary>
/// The shared side of the sample service.
/// </summary>
public static class SampleSharedHelper
{
    private const string SharedName = "Shared";

    public static string PublicStaticHelperMethod(string input)
    {
        return $"{input} ({SharedName})";
    }
}
