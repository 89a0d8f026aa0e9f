namespace Common.Models.Fido2;

/// <summary>
/// The transaction id of a pending request.
/// </summary>
public class OobAuthCorrelationIdRequest : OobExtensionRequest {
    public OobAuthCorrelationIdRequest (string correlationId) {
        CorrelationId = correlationId;
    }

    public override string ExtensionKeyName => "correlationId";

    public string CorrelationId { get; }
}
