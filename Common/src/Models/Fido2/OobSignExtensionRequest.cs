/*
 * The oobsign extension of a request; FromJson reads its name and message fields.
 */
using System.Text.Json;

namespace Common.Models.Fido2;

public class OobSignExtensionRequest : OobAuthSignExtensionRequest {
    public override string ExtensionKeyName => "oobsign";

    public static OobSignExtensionRequest? FromJson (string json) => JsonSerializer.Deserialize<OobSignExtensionRequest>(json);
}
