namespace Common.Models.Fido2;

/// <summary>
/// Numbers are the COSE algorithm identifiers and have to match on the wire exactly.
/// </summary>
public enum CoseAlgorithmIdentifier {

    //RSASSA=PKCS1-v1_5 w/ SHA-1
    RS1 = -65535,

    //RSASSA=PKCS1-v1_5 w/ SHA-256
    RS256 = -257,

    //RSASSA=PKCS1-v1_5 w/ SHA-384
    RS384 = -258,

    //RSASSA=PKCS1-v1_5 w/ SHA-512
    RS512 = -259,

    ES256 = -7, //ECDSA with SHA-256
    ES384 = -35, //ECDSA with SHA-384
    ES512 = -36, //ECDSA with SHA-512
};
