// Stands in for Fido2NetLib.Base64Url (internal in every served Fido2.Models version):
// base64url (RFC 4648 section 5) without padding.
namespace Fido2NetLib;

public static class Base64Url {
    public static string Encode (byte[] arg) {
        return Convert.ToBase64String(arg).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] Decode (string arg) {
        var s = arg.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4) {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
