using Common.Models;

namespace Common.Helpers;

/// <summary>
/// Checks on PIN buffers that read them character by character without building a string.
/// </summary>
public static class SecureStringHelper {
    public const string NumericalCharacters = "0123456789";

    /// <summary>
    /// True when every character is one of the allowed ones; an empty buffer passes.
    /// </summary>
    public static bool SecureStringContainsOnly (SecureString secureString, string allowedCharacters) {
        for (var i = 0; i < secureString.Length; i++) {
            if (!allowedCharacters.Contains(secureString[i])) {
                return false;
            }
        }
        return true;
    }

    public static bool IsSecureStringEqual (SecureString first, SecureString second) {
        if (first.Length != second.Length) {
            return false;
        }
        for (var i = 0; i < first.Length; i++) {
            if (first[i] != second[i]) {
                return false;
            }
        }
        return true;
    }
}
