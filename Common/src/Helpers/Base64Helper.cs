namespace Common.Helpers;

/// <summary>
/// Conversions between standard base64 and base64url (no padding).
/// </summary>
public static class Base64Helper {
    public static string Base64Encode (byte[] data) => Convert.ToBase64String(data);

    public static List<string> Base64UrlFromBase64Encode (List<string> base64Strings) =>
        base64Strings.Select(s => s.TrimEnd('=').Replace('+', '-').Replace('/', '_')).ToList();

    /// <summary>
    /// Takes base64url and gives the same bytes as standard base64.
    /// </summary>
    public static string Base64UrlDecodeToString (string base64Url) => Convert.ToBase64String(Fido2NetLib.Base64Url.Decode(base64Url));
}
