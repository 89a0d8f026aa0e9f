namespace Common.Models.Api;

/// <summary>
/// Return type of the server PIN update, which is not implemented for desktop platforms.
/// </summary>
public class UpdatePinCodeResult {
}
