namespace Common.Helpers;

public static class StringHelper {
    /// <summary>
    /// True for a non-empty string of the digits 0-9 only.
    /// </summary>
    public static bool IsOnlyDigits (string? value) => !string.IsNullOrEmpty(value) && value.All(char.IsAsciiDigit);
}
