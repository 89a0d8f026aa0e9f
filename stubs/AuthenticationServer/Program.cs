// Stands in for the national authentication server that the client (Common) talks to, which
// can't be had here. It keeps everything in memory and computes each answer from what it is sent:
// a signed configuration JWT, version check, messages, certificate status, FIDO2 registration
// (ra connect/activate) and authentication (auth start/complete/cancel), plus a /stub side channel
// for runs and tests (orders, revocations, messages, configuration overrides, minimum versions, reset).
// Start: dotnet run --project stubs/AuthenticationServer -- --urls http://127.0.0.1:5081
using System.Buffers.Text;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AuthenticationServer;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Version = System.Version;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
var app = builder.Build();

var state = new StubState(X509CertificateLoader.LoadPkcs12FromFile(
    Path.Combine(AppContext.BaseDirectory, "keys", "config-signer.pfx"), "test"));

// Every error reply carries a JSON body; one console line per request tells its outcome.
app.UseStatusCodePages(ctx => ctx.HttpContext.Response.WriteAsJsonAsync(
    ErrorResult.Body("HTTP " + ctx.HttpContext.Response.StatusCode, 0, null)));
app.Use(async (ctx, next) =>
{
    try
    {
        await next();
    }
    catch (Exception ex) when (!ctx.Response.HasStarted)
    {
        var bad = ex is BadHttpRequestException or JsonException or FormatException or CborContentException
            or CryptographicException or ArgumentException or InvalidOperationException or IndexOutOfRangeException;
        await new ErrorResult(bad ? 400 : 500, ex.Message).ExecuteAsync(ctx);
    }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode} {ctx.Items["note"]}");
});

// E1-E3: configuration, version check, messages
app.MapGet("/api/client-configuration/v2/config", (string? hash) =>
{
    lock (state)
    {
        var unchanged = hash == state.ConfigHash;
        return Results.Json(new { config = unchanged ? "" : state.ConfigJwt, hash = state.ConfigHash });
    }
});
app.MapGet("/api/version-check/v2/valid", (string? appVersion, string? osVersion) =>
{
    lock (state)
        return Results.Json(new VersionAnswer(
            AtLeast(osVersion, state.MinOsVersion), AtLeast(appVersion, state.MinAppVersion)));
});
app.MapGet("/api/client-messages/v1/messages", (string? platform) =>
{
    lock (state) return Results.Json(state.Messages);
});

// E4: certificate status, keyed by lower-case SHA-1 thumbprint
app.MapPost("/api/certificate-status/v2/status", (CertificatesRequest request) =>
{
    var result = new Dictionary<string, object>();
    lock (state)
    {
        foreach (var b64 in request.Certificates ?? [])
        {
            var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(b64));
            var thumbprint = cert.Thumbprint.ToLowerInvariant();
            var revocation = state.Revoked.Contains(thumbprint) ? new { status = "REVOKED", reason = "REVOKED" }
                : cert.NotAfter < DateTime.Now ? new { status = "INVALID", reason = "EXPIRED" }
                : (object)new { status = "ACCEPTED" };
            result[thumbprint] = new { revocationStatus = revocation, levelOfAssurance = 3 };
        }
    }
    return Results.Json(result);
});

// E5-E6: registration of a card certificate as a FIDO2 credential
app.MapPost("/api/ra/v1/connect", IResult (ConnectRequest request, HttpContext ctx) =>
{
    if (string.IsNullOrEmpty(request.PersonIdentifier))
        return new ErrorResult(400, "personIdentifier missing", 1106);
    var options = new CredentialCreateOptions
    {
        Rp = new PublicKeyCredentialRpEntity(ctx.Request.Host.Host, "Jalvetor", null),
        User = new Fido2User
        {
            Id = Encoding.UTF8.GetBytes(request.PersonIdentifier),
            Name = request.PersonIdentifier,
            DisplayName = request.PersonIdentifier,
        },
        Challenge = RandomNumberGenerator.GetBytes(32),
        PubKeyCredParams = [new PubKeyCredParam(COSE.Algorithm.RS256, PublicKeyCredentialType.PublicKey)],
        Timeout = 60000,
        Attestation = AttestationConveyancePreference.Direct,
    };
    lock (state) state.Enrollments[Base64Url.EncodeToString(options.Challenge)] = options.Rp.Id;
    ctx.Items["note"] = "session for " + request.PersonIdentifier;
    return Results.Text(options.ToJson(), "application/json");
});
app.MapPost("/api/ra/v1/activate", IResult (CredentialRequest request, HttpContext ctx) =>
{
    var clientData = Fido.ClientData(request, "webauthn.create", ctx);
    string? rpId;
    lock (state)
    {
        if (!state.Enrollments.Remove(clientData.Challenge, out rpId))
            return new ErrorResult(401, "no enrollment session for this challenge");
    }

    var attestation = Fido.ReadAttestation(Base64Url.DecodeFromChars(request.Response.AttestationObject));
    if (attestation.Fmt != "packed" || attestation.Alg != -257)
        return new ErrorResult(400, "attestation must be packed RS256");
    var authData = attestation.AuthData;
    if (!authData.AsSpan(0, 32).SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(rpId!))) || (authData[32] & 0x40) == 0)
        return new ErrorResult(400, "authData: wrong rpIdHash or no attested credential");
    var credIdLength = authData[53] << 8 | authData[54];
    var credentialId = Base64Url.EncodeToString(authData.AsSpan(55, credIdLength));
    if (credentialId != Fido.Normalize(request.RawId))
        return new ErrorResult(400, "rawId differs from the credential id in authData");

    var cert = X509CertificateLoader.LoadCertificate(attestation.X5c);
    using var key = cert.GetRSAPublicKey() ?? throw new CryptographicException("x5c[0] has no RSA key");
    if (!Fido.CoseModulus(authData.AsSpan(55 + credIdLength)).SequenceEqual(key.ExportParameters(false).Modulus!))
        return new ErrorResult(400, "credential public key differs from x5c[0]");
    if (!key.VerifyData(authData.Concat(SHA256.HashData(clientData.Raw)).ToArray(), attestation.Sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        return new ErrorResult(401, "attestation signature invalid");

    lock (state) state.Registrations[credentialId] = cert;
    ctx.Items["note"] = "registered " + credentialId;
    return Results.Json(new { certificate = Convert.ToBase64String(cert.RawData) });
});

// E7-E9: authentication orders
app.MapPost("/api/auth/v1/start", IResult (StartRequest request, HttpContext ctx) =>
{
    lock (state)
    {
        var ids = request.CredentialIds ?? [];
        var missing = ids.Where(id => !state.Registrations.ContainsKey(Fido.Normalize(id))).ToArray();
        if (missing.Length > 0)
            return new ErrorResult(403, "credential not registered", 1201, missing);
        if (ids.Any(id => state.Revoked.Contains(state.Registrations[Fido.Normalize(id)].Thumbprint.ToLowerInvariant())))
            return new ErrorResult(401, "credential revoked", 1216);

        if (string.IsNullOrEmpty(request.AutoStartToken)
            || !state.Orders.TryGetValue(request.AutoStartToken, out var order)
            || order.State is not ("pending" or "started"))
        {
            ctx.Items["note"] = "no pending order for " + request.AutoStartToken;
            return Results.NoContent();
        }

        order.State = "started";
        order.Challenge = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        order.RpId = ctx.Request.Host.Host;
        order.AllowCredentials = ids.Select(Fido.Normalize).ToList();
        var extension = JsonSerializer.SerializeToUtf8Bytes(new { name = order.Name, message = order.Message });
        ctx.Items["note"] = "order " + order.Id + " started";
        return Results.Json(new
        {
            challenge = order.Challenge,
            timeout = 60000,
            rpId = order.RpId,
            allowCredentials = order.AllowCredentials.Select(id => new { type = "public-key", id }),
            userVerification = "required",
            extensions = new Dictionary<string, string>
            {
                [order.Kind == "sign" ? "oobsign" : "oobauth"] = Base64Url.EncodeToString(extension),
                ["correlationId"] = order.Id,
            },
        });
    }
});
app.MapPost("/api/auth/v1/complete", IResult (CredentialRequest request, HttpContext ctx) =>
{
    var clientData = Fido.ClientData(request, "webauthn.get", ctx);
    var credentialId = Fido.Normalize(request.RawId);
    lock (state)
    {
        var order = state.Orders.Values.FirstOrDefault(o => o.State == "started" && o.Challenge == clientData.Challenge);
        if (order == null)
            return new ErrorResult(400, "no open order for this challenge");
        if (!order.AllowCredentials.Contains(credentialId) || !state.Registrations.TryGetValue(credentialId, out var cert))
            return new ErrorResult(400, "credential not allowed for this order");
        if (state.Revoked.Contains(cert.Thumbprint.ToLowerInvariant()))
            return new ErrorResult(401, "credential revoked", 1216);

        var authData = Base64Url.DecodeFromChars(request.Response.AuthenticatorData!);
        if (!authData.AsSpan(0, 32).SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(order.RpId))))
            return new ErrorResult(400, "authenticatorData: wrong rpIdHash");
        using var key = cert.GetRSAPublicKey()!;
        if (!key.VerifyData(authData.Concat(SHA256.HashData(clientData.Raw)).ToArray(), Base64Url.DecodeFromChars(request.Response.Signature!),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return new ErrorResult(401, "signature invalid");

        order.State = "done";
        ctx.Items["note"] = "order " + order.Id + " done";
        return Results.Json(new { message = "OK" });
    }
});
app.MapGet("/api/auth/v1/cancel", IResult (string? challenge, HttpContext ctx) =>
{
    lock (state)
    {
        var order = state.Orders.Values.FirstOrDefault(o => o.State == "started" && o.Challenge == Fido.Normalize(challenge ?? ""));
        if (order == null)
            return new ErrorResult(404, "no open order for this challenge");
        order.State = "cancelled";
        ctx.Items["note"] = "order " + order.Id + " cancelled";
        return Results.Json(new { message = "Cancelled" });
    }
});

// Side channel for runs and tests
app.MapPost("/stub/orders", (OrderRequest request) =>
{
    var order = new Order(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString(), request.Kind ?? "auth", request.Name ?? "", request.Message ?? "");
    lock (state) state.Orders[order.AutoStartToken] = order;
    return Results.Json(new { autoStartToken = order.AutoStartToken, id = order.Id });
});
app.MapGet("/stub/orders/{token}", IResult (string token) =>
{
    lock (state)
        return state.Orders.TryGetValue(token, out var order)
            ? Results.Json(new { state = order.State, id = order.Id, kind = order.Kind, name = order.Name, message = order.Message })
            : new ErrorResult(404, "no such order");
});
app.MapPost("/stub/revoke", (RevokeRequest request) =>
{
    lock (state) state.Revoked.Add(request.Thumbprint.ToLowerInvariant());
    return Results.Json(new { revoked = request.Thumbprint });
});
app.MapPost("/stub/messages", (List<UserMessage> messages) =>
{
    lock (state) state.Messages = messages;
    return Results.Json(messages);
});
app.MapPost("/stub/config", (ConfigSettings overrides) =>
{
    lock (state)
    {
        state.SetConfig(state.Settings with
        {
            MinPinLength = overrides.MinPinLength ?? state.Settings.MinPinLength,
            MaxPinLength = overrides.MaxPinLength ?? state.Settings.MaxPinLength,
            Trusted = overrides.Trusted ?? state.Settings.Trusted,
            CertExpirationNotice = overrides.CertExpirationNotice ?? state.Settings.CertExpirationNotice,
            ConfigurationExpirationTimespan = overrides.ConfigurationExpirationTimespan ?? state.Settings.ConfigurationExpirationTimespan,
        });
        return Results.Json(new { config = state.ConfigJwt, hash = state.ConfigHash });
    }
});
app.MapPost("/stub/version", (MinimumVersions minimums) =>
{
    // A minimum left out is met by any version; one that can't be read is a bad request.
    var (minApp, minOs) = (Version.Parse(minimums.MinAppVersion ?? "0.0"), Version.Parse(minimums.MinOsVersion ?? "0.0"));
    lock (state) (state.MinAppVersion, state.MinOsVersion) = (minApp, minOs);
    return Results.Json(minimums);
});
app.MapGet("/stub/registrations", () =>
{
    lock (state) return Results.Json(state.Registrations.Keys.ToList());
});
app.MapPost("/stub/reset", () =>
{
    lock (state) state.Reset();
    return Results.Json(new { message = "reset" });
});

app.Run();

// A version that can't be read is not allowed.
static bool AtLeast(string? sent, Version minimum) => Version.TryParse(sent, out var version) && version >= minimum;

namespace AuthenticationServer
{
    record CertificatesRequest(string[]? Certificates);
    record ConnectRequest(string? PersonIdentifier, string? ActivationCode);
    record StartRequest(string[]? CredentialIds, string? AutoStartToken);
    record CredentialRequest(string Id, string RawId, string Type, CredentialResponse Response);
    record CredentialResponse(string ClientDataJSON, string? AttestationObject, string? AuthenticatorData, string? Signature);
    record OrderRequest(string? Kind, string? Name, string? Message);
    record RevokeRequest(string Thumbprint);
    record UserMessage(string Title, string Message);
    record VersionAnswer(bool AllowOsVersion, bool AllowAppVersion);
    record MinimumVersions(string? MinAppVersion, string? MinOsVersion);
    record ConfigSettings(int? MinPinLength, int? MaxPinLength, string[]? Trusted, string? CertExpirationNotice, string? ConfigurationExpirationTimespan);

    class Order(string autoStartToken, string id, string kind, string name, string message)
    {
        public string AutoStartToken = autoStartToken, Id = id, Kind = kind, Name = name, Message = message;
        public string State = "pending";
        public string? Challenge;
        public string RpId = "";
        public List<string> AllowCredentials = [];
    }

    /// <summary>Everything the server knows; callers lock on it.</summary>
    class StubState
    {
        static readonly ConfigSettings DefaultSettings = new(6, 8, [], "30.00:00:00", "7.00:00:00");
        readonly X509Certificate2 signer;

        public ConfigSettings Settings = DefaultSettings;
        public string ConfigJwt = "", ConfigHash = "";
        public Version MinAppVersion = new(0, 0), MinOsVersion = new(0, 0);
        public List<UserMessage> Messages = [];
        public Dictionary<string, string> Enrollments = [];
        public Dictionary<string, X509Certificate2> Registrations = [];
        public Dictionary<string, Order> Orders = [];
        public HashSet<string> Revoked = [];

        public StubState(X509Certificate2 signer)
        {
            this.signer = signer;
            SetConfig(DefaultSettings);
        }

        public void Reset()
        {
            (MinAppVersion, MinOsVersion) = (new(0, 0), new(0, 0));
            Messages = [];
            Enrollments.Clear();
            Registrations.Clear();
            Orders.Clear();
            Revoked.Clear();
            SetConfig(DefaultSettings);
        }

        /// <summary>Issues a new RS256 configuration JWT; its hash is the hex SHA-256 of the JWT.</summary>
        public void SetConfig(ConfigSettings settings)
        {
            Settings = settings;
            var settingsJson = JsonSerializer.Serialize(settings, JsonSerializerOptions.Web);
            var claims = JsonNode.Parse(settingsJson)!.AsObject();
            claims["configurationHash"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(settingsJson)));
            claims["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var unsigned = Base64Url.EncodeToString("""{"alg":"RS256","typ":"JWT"}"""u8) + "."
                + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
            using var key = signer.GetRSAPrivateKey()!;
            var signature = key.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            ConfigJwt = unsigned + "." + Base64Url.EncodeToString(signature);
            ConfigHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(ConfigJwt)));
        }
    }

    /// <summary>Error reply: {"messages":[..],"subStatus":{"code":..,"values":[..]}}.</summary>
    class ErrorResult(int status, string message, int code = 0, string[]? values = null) : IResult
    {
        public static object Body(string message, int code, string[]? values) => values == null
            ? new { messages = new[] { message }, subStatus = (object)new { code } }
            : new { messages = new[] { message }, subStatus = (object)new { code, values } };

        public Task ExecuteAsync(HttpContext ctx)
        {
            ctx.Items["note"] = message;
            ctx.Response.StatusCode = status;
            return ctx.Response.WriteAsJsonAsync(Body(message, code, values));
        }
    }

    record ClientData(byte[] Raw, string Challenge);
    record Attestation(string Fmt, int Alg, byte[] Sig, byte[] X5c, byte[] AuthData);

    static class Fido
    {
        /// <summary>Re-encodes a base64url id so ids compare by their bytes.</summary>
        public static string Normalize(string id) => Base64Url.EncodeToString(Base64Url.DecodeFromChars(id));

        /// <summary>Checks clientDataJSON's type and origin (scheme://host:port of this request); returns its challenge.</summary>
        public static ClientData ClientData(CredentialRequest request, string type, HttpContext ctx)
        {
            var raw = Base64Url.DecodeFromChars(request.Response.ClientDataJSON);
            var json = JsonNode.Parse(raw)!;
            var origin = ctx.Request.Scheme + "://" + ctx.Request.Host.Value;
            if ((string?)json["type"] != type)
                throw new ArgumentException($"clientDataJSON type is not {type}");
            if ((string?)json["origin"] != origin)
                throw new ArgumentException($"clientDataJSON origin is not {origin}");
            return new ClientData(raw, Normalize((string)json["challenge"]!));
        }

        /// <summary>Reads the CBOR attestation object {fmt, attStmt:{alg, sig, x5c}, authData}.</summary>
        public static Attestation ReadAttestation(byte[] cbor)
        {
            var reader = new CborReader(cbor);
            string fmt = "";
            int alg = 0;
            byte[] sig = [], x5c = [], authData = [];
            reader.ReadStartMap();
            while (reader.PeekState() != CborReaderState.EndMap)
            {
                switch (reader.ReadTextString())
                {
                    case "fmt":
                        fmt = reader.ReadTextString();
                        break;
                    case "authData":
                        authData = reader.ReadByteString();
                        break;
                    case "attStmt":
                        reader.ReadStartMap();
                        while (reader.PeekState() != CborReaderState.EndMap)
                        {
                            switch (reader.ReadTextString())
                            {
                                case "alg":
                                    alg = reader.ReadInt32();
                                    break;
                                case "sig":
                                    sig = reader.ReadByteString();
                                    break;
                                case "x5c":
                                    reader.ReadStartArray();
                                    x5c = reader.ReadByteString();
                                    while (reader.PeekState() != CborReaderState.EndArray)
                                        reader.SkipValue();
                                    reader.ReadEndArray();
                                    break;
                                default:
                                    reader.SkipValue();
                                    break;
                            }
                        }
                        reader.ReadEndMap();
                        break;
                    default:
                        reader.SkipValue();
                        break;
                }
            }
            return new Attestation(fmt, alg, sig, x5c, authData);
        }

        /// <summary>Reads the modulus (-1) of a COSE RSA key {1:3, 3:-257, -1:n, -2:e}.</summary>
        public static byte[] CoseModulus(ReadOnlySpan<byte> cose)
        {
            var reader = new CborReader(cose.ToArray(), CborConformanceMode.Lax, allowMultipleRootLevelValues: true);
            byte[] n = [];
            reader.ReadStartMap();
            while (reader.PeekState() != CborReaderState.EndMap)
            {
                var label = reader.ReadInt32();
                if (label == -1)
                    n = reader.ReadByteString();
                else
                    reader.SkipValue();
            }
            return n;
        }
    }
}
