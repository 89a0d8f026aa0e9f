using System.Net;

namespace Common.Models.Api;

/// <summary>
/// Outcome of one backend call. SubStatusCode carries the server's sub-status number, so the
/// members keep the server's values.
/// </summary>
public class ApiStatus {
    public ApiStatusCode StatusCode { get; set; }

    public HttpStatusCode HttpStatusCode { get; set; }

    public ApiSubStatusCode SubStatusCode { get; set; }

    public string Message { get; set; } = string.Empty;

    public override string ToString () =>
        $"ApiStatus: StatusCode={StatusCode}, HttpStatusCode={(int)HttpStatusCode} ({HttpStatusCode}), SubStatusCode={(int)SubStatusCode} ({SubStatusCode}), Message={Message}";

    public enum ApiStatusCode {
        Success,
        Error
    }

    public enum ApiSubStatusCode {
        Undefined = 0,
        RequestMissingActivationCode = 1101,
        NoActivationCodeForPersonId = 1102,
        ActivationCodeHasBeenConsumed = 1103,
        ActivationCodeHasExpired = 1104,
        WrongActivationCode = 1105,
        RequestMissingPersonIdentifier = 1106,
        WrongPersonId = 1107,
        MaxNumberOfAttemptsUsed = 1108,
        MissingRegistrationForCredentials = 1201,

        // Set by the client itself when the call did not reach the server.
        NetworkOffline = 9001,
        Undetermined = 9002
    }
}
