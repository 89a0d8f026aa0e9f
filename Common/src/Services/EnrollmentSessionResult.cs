/*
 * Result codes for an enrollment session, including a wrong activation code or person id.
 */
namespace Common.Services;
public enum EnrollmentSessionResult {
    SessionExists,
    BadParameters,
    Unauthorized,
    MaximumAttempts,
    ErrorOccurred,
    WrongActivationCode,
    WrongPersonId
};
