namespace Common.Models.Fido2;

/// <summary>
/// An out-of-band extension of a pending request, named by its key in the request's extensions.
/// </summary>
public abstract class OobExtensionRequest {
    public abstract string ExtensionKeyName { get; }
}
