namespace Common.Models.Api;

/// <summary>
/// Return type of the server PIN check, which is not implemented for desktop platforms.
/// </summary>
public class CheckPinCodeResult {
}
