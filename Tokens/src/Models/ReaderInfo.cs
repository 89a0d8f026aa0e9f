namespace Tokens.Models;

/// <summary>
/// A card reader (a PKCS#11 slot), with or without a card in it.
/// </summary>
public class ReaderInfo
{
    public string Name { get; set; }
}
