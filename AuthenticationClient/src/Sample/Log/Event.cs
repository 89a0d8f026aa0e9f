namespace AuthenticationClient.Sample.Log;

/// <summary>
/// Event names written into log lines, so one step can be searched for across log files.
/// </summary>
public static class Event
{
    public const string APP_INIT = "APP_INIT";
    public const string APP_GET_CONFIGURATION = "APP_GET_CONFIGURATION";
    public const string CHECK_VERSION = "CHECK_VERSION";
    public const string AUTH_CERT_START = "AUTH_CERT_START";
}
