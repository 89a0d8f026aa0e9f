namespace Common.Models.Api;

/// <summary>
/// Result of the version check. Without a server answer nothing is allowed and the code is Unknown.
/// </summary>
public class CheckVersionResult {
    public CheckVersionResult (CheckVersionResultCode resultCode) {
        ResultCode = resultCode;
    }

    public CheckVersionResult (VersionCheckResponse? response)
        : this(response == null ? CheckVersionResultCode.Unknown : CheckVersionResultCode.CheckVersionSucceeded) {
        AllowOsVersion = response?.AllowOsVersion ?? false;
        AllowAppVersion = response?.AllowAppVersion ?? false;
    }

    public CheckVersionResultCode ResultCode { get; }

    public bool AllowOsVersion { get; }

    public bool AllowAppVersion { get; }
}
