using System.Text;

namespace Common.Models;

/// <summary>
/// Keeps an entered PIN in a character buffer. Setting PasswordEntered rebuilds the buffer from the
/// entry's text; FillBytes hands the PIN out as UTF-8 bytes.
/// </summary>
public class SecureString : ISecureString, IDisposable {
    private char[] buffer = Array.Empty<char>();
    private int length;
    private bool readOnly;

    /// <summary>
    /// Whether the entry currently shows the PIN in clear text.
    /// </summary>
    public bool IsVisible { get; set; }

    /// <summary>
    /// The entry's text. Setting it replaces the buffer's content.
    /// </summary>
    public string? PasswordEntered {
        get => new string(buffer, 0, length);
        set {
            Clear();
            foreach (var character in value ?? string.Empty) {
                AppendChar(character);
            }
        }
    }

    public int Length => length;

    public bool IsEmpty => length == 0;

    public void AppendChar (char character) {
        InsertAt(length, character);
    }

    public void Clear () {
        CheckWritable();
        Array.Clear(buffer);
        length = 0;
    }

    public SecureString Copy () {
        var copy = new SecureString { IsVisible = IsVisible };
        copy.buffer = (char[])buffer.Clone();
        copy.length = length;
        return copy;
    }

    public void Dispose () {
        Array.Clear(buffer);
        buffer = Array.Empty<char>();
        length = 0;
    }

    public bool IsReadOnly () => readOnly;

    public void MakeReadOnly () {
        readOnly = true;
    }

    public void InsertAt (int index, char character) {
        CheckWritable();
        if (index < 0 || index > length) {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        if (length == buffer.Length) {
            var grown = new char[Math.Max(8, buffer.Length * 2)];
            Array.Copy(buffer, grown, length);
            Array.Clear(buffer);
            buffer = grown;
        }
        Array.Copy(buffer, index, buffer, index + 1, length - index);
        buffer[index] = character;
        length++;
    }

    public void RemoveAt (int index) {
        CheckWritable();
        if (index < 0 || index >= length) {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        Array.Copy(buffer, index + 1, buffer, index, length - index - 1);
        length--;
        buffer[length] = '\0';
    }

    public void SetAt (int index, char character) {
        CheckWritable();
        if (index < 0 || index >= length) {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        buffer[index] = character;
    }

    public void FillBytes (ref byte[] bytes) {
        bytes = Encoding.UTF8.GetBytes(buffer, 0, length);
    }

    /// <summary>
    /// The characters one by one, for checks that must not build a string.
    /// </summary>
    internal char this[int index] => index < length ? buffer[index] : throw new ArgumentOutOfRangeException(nameof(index));

    private void CheckWritable () {
        if (readOnly) {
            throw new InvalidOperationException("The SecureString is read-only.");
        }
    }
}
