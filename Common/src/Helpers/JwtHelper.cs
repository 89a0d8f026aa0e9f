using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Common.Helpers;

/// <summary>
/// Validates the signed client configuration (an RS256 JWT) and reads its claims.
/// </summary>
public static class JwtHelper {
    public static ILogger? Logger { get; set; }

    public class ConfigValues {
        public ushort MinPinLength { get; set; }
        public ushort MaxPinLength { get; set; }
        public List<string> Trusted { get; set; } = new();
        public string CertExpirationNotice { get; set; } = string.Empty;
        public string ConfigurationHash { get; set; } = string.Empty;
        public string ConfigurationExpirationTimespan { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns the token when its RS256 signature verifies with one of the signers' keys, else null.
    /// The configuration carries no issuer, audience or expiry, so none is checked.
    /// </summary>
    public static JsonWebToken? ValidateConfigJwt (string jwt, List<X509Certificate2> signers) {
        var parameters = new TokenValidationParameters {
            IssuerSigningKeys = signers.Select(signer => new X509SecurityKey(signer)),
            ValidAlgorithms = new[] { SecurityAlgorithms.RsaSha256 },
            ValidateIssuer = false,
            ValidateAudience = false,
            ValidateLifetime = false,
            RequireExpirationTime = false,
        };
        var result = new JsonWebTokenHandler().ValidateTokenAsync(jwt, parameters).GetAwaiter().GetResult();
        if (!result.IsValid) {
            Logger?.LogError(result.Exception, "Configuration JWT is not valid");
            return null;
        }
        return result.SecurityToken as JsonWebToken;
    }

    /// <summary>
    /// Reads the configuration claims; null when one is missing or of the wrong type.
    /// </summary>
    public static ConfigValues? GetConfigValues (JsonWebToken jwt) {
        try {
            return new ConfigValues {
                MinPinLength = (ushort)jwt.GetPayloadValue<int>("minPinLength"),
                MaxPinLength = (ushort)jwt.GetPayloadValue<int>("maxPinLength"),
                Trusted = jwt.GetPayloadValue<List<string>>("trusted"),
                CertExpirationNotice = jwt.GetPayloadValue<string>("certExpirationNotice"),
                ConfigurationHash = jwt.GetPayloadValue<string>("configurationHash"),
                ConfigurationExpirationTimespan = jwt.GetPayloadValue<string>("configurationExpirationTimespan"),
            };
        }
        catch (Exception ex) {
            Logger?.LogError(ex, "Configuration JWT claims could not be read");
            return null;
        }
    }
}
