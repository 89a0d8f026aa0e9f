/*
 * Result codes for enrollment registration and activation, covering success and failure cases.
 */
namespace Common.Services;
public enum EnrollmentRegisterResult {
    RegisterSuccessful,
    ActivationSuccessful,
    ActivationFailed,
    BadParameters,
    Unauthorized,
    ErrorOccurred
};
