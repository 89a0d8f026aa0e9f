namespace Tokens.Models;

/// <summary>
/// The PINs of a card. Authentication is the card's user PIN, the one that is entered to log in,
/// sign and change or unblock the PIN; ReadOnly is an optional second PIN slot that some cards have.
/// </summary>
public enum PinType
{
    Authentication,
    ReadOnly,
}
