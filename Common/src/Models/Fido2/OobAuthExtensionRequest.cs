/*
 * The oobauth extension of a request; FromJson reads its name and message fields.
 */
using System.Text.Json;

namespace Common.Models.Fido2;

public class OobAuthExtensionRequest : OobAuthSignExtensionRequest {
    public override string ExtensionKeyName => "oobauth";

    public static OobAuthExtensionRequest? FromJson (string json) => JsonSerializer.Deserialize<OobAuthExtensionRequest>(json);
}
