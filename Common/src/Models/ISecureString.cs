namespace Common.Models;
/// <summary>
/// A character buffer meant to keep secret input such as PINs out of ordinary strings. Dispose
/// frees the buffer after use.
/// </summary>
public interface ISecureString {

    /// <summary>
    /// Indicates whether the SecureString is empty.
    /// </summary>
    bool IsEmpty { get; }

    /// <summary>
    /// Appends the specified character to the end of the SecureString.
    /// </summary>
    /// <param name="character"></param>
    void AppendChar(char character);

    /// <summary>
    /// Clears the SecureString.
    /// </summary>
    void Clear();

    /// <summary>
    /// Creates a new SecureString from the existing SecureString.
    /// </summary>
    /// <returns></returns>
    SecureString Copy();

    /// <summary>
    /// Frees the SecureString.
    /// </summary>
    void Dispose();

    /// <summary>
    /// Returns whether the SecureString is read-only.
    /// </summary>
    /// <returns></returns>
    bool IsReadOnly();

    /// <summary>
    /// Makes the SecureString read-only.
    /// </summary>
    void MakeReadOnly();

    /// <summary>
    /// Inserts a character at a specified position in the SecureString.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="character"></param>
    void InsertAt(int index, char character);

    /// <summary>
    /// Removes the character at a specified position in the SecureString.
    /// </summary>
    /// <param name="index"></param>
    void RemoveAt(int index);

    /// <summary>
    /// Replaces an existing character at a specified position in the SecureString with another character.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="character"></param>
    void SetAt(int index, char character);

    /// <summary>
    /// Converts the SecureString to a byte array.
    /// </summary>
    /// <param name="bytes"></param>
    void FillBytes(ref byte[] bytes);
}
