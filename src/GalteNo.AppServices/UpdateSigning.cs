// ECDSA P-256 signing of release feeds: the private key travels as base64 PKCS#8,
// the public key as base64 SubjectPublicKeyInfo, signatures as base64 IEEE P1363.
using System.Security.Cryptography;

namespace GalteNo.AppServices;

public static class UpdateSigning
{
    /// <summary>Generates a keypair as base64 (PKCS#8 private key, SubjectPublicKeyInfo public key).</summary>
    public static (string PrivateKey, string PublicKey) GenerateKeys()
    {
        // The curve is fixed here; Sign and Verify take theirs from the imported key.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Signs with a private key produced by <see cref="GenerateKeys"/>.</summary>
    public static string Sign(byte[] data, string privateKey)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey.Trim()), out _);
        // P1363 gives a fixed 64-byte r||s for P-256, rather than variable-length DER. The
        // verifier must use the same format.
        return Convert.ToBase64String(
            ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>
    /// True when <paramref name="signature"/> is a valid signature over the exact
    /// <paramref name="data"/> bytes as signed by the holder of <paramref name="publicKey"/>'s private half.
    /// </summary>
    /// <remarks>
    /// Malformed base64, a malformed key or a malformed signature are all simply
    /// "not valid" — a feed is hostile input until proven otherwise.
    /// </remarks>
    public static bool Verify(byte[] data, string signature, string publicKey)
    {
        try
        {
            // Checked inside the try so an empty signature is "not valid" rather than a
            // FormatException.
            if (string.IsNullOrWhiteSpace(signature))
            {
                return false;
            }

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _);
            // Any difference in the bytes, including re-encoding or whitespace, makes this false.
            // Callers must verify the exact bytes that were signed.
            return ecdsa.VerifyData(data, Convert.FromBase64String(signature.Trim()),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }
}
