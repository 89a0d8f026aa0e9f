namespace AuthenticationClient.Helpers;

/// <summary>
/// An app link such as jalvetor://authenticate?autostarttoken=TOKEN. The query key is matched
/// without regard to case; an empty or unreadable link gives an empty token.
/// </summary>
public class JalvetorUrl
{
    private const string AutoStartTokenKey = "autostarttoken";

    public string AutoStartToken { get; } = string.Empty;

    public JalvetorUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return;
        }

        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] keyAndValue = pair.Split('=', 2);
            if (string.Equals(Uri.UnescapeDataString(keyAndValue[0]), AutoStartTokenKey, StringComparison.OrdinalIgnoreCase))
            {
                AutoStartToken = keyAndValue.Length > 1 ? Uri.UnescapeDataString(keyAndValue[1]) : string.Empty;
                return;
            }
        }
    }
}
