/*
 * COSE elliptic curve identifiers: P-256 is 1, P-384 is 2, P-521 is 3.
 */
namespace Common.Models.Fido2;

public enum CoseElipticCurveType {
    P256 = 1,
    P384 = 2,
    P521 = 3
}
