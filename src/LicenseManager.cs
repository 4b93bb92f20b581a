using System.Security.Cryptography;
using System.Text;

namespace TagWatch;

/// <summary>
/// The licence binds the program to one reader: the key is the vendor's ECDSA P-256 signature
/// (SHA-256) over the reader's serial, in Base64. Only the public key is here, so keys can be
/// checked but not made.
/// </summary>
public static class LicenseManager
{
    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEExt3rXyDk9Zdz8vVNndmDN1YBWzay+4ZmLJ0McK+uNVUAhY2UFl/z+0PmEEv35ZRWB5nEO4C7FOgU5hmqAE92w==";

    /// <summary>
    /// An empty or malformed key is invalid, never an exception: the caller only needs yes or no.
    /// </summary>
    public static bool IsValid(string deviceSerial, string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(deviceSerial) || string.IsNullOrWhiteSpace(licenseKey)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(deviceSerial.Trim().ToUpperInvariant()),
                Convert.FromBase64String(licenseKey.Trim()), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
