/*
 * COSE key type codes: OKP 1, EC2 2, RSA 3, Symmetric 4, HSS-LMS 5.
 */
namespace Common.Models.Fido2;

public enum CoseKeyType {
    OKP = 1,
    EC2 = 2,
    RSA = 3,
    Symmetric = 4,
    HSS_LMS = 5
};
