namespace Common.Models;

/// <summary>
/// Metadata of a certificate stored on the device; only mobile platforms store it.
/// </summary>
public class CertMetaData {
}
