/*
 * Creates P-256 key pairs, signs data, and checks signatures, passing everything as text: the
 * private key as PKCS#8 PEM, the public key and signature as Base64. Verify needs the public half
 * from GenerateKeyPair, and returns false instead of throwing on malformed Base64 or key data.
 */
using System.Security.Cryptography;

namespace TunMon.Core.Updates;

/// <summary>
/// P-256 (ECDSA with SHA-256) signing for the release manifest.
/// </summary>
public static class ManifestSigning
{
    public static (string privatePkcs8, string publicSpki) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    public static string Sign(byte[] data, string privatePem)
    {
        using var ecdsa = ECDsa.Create();
        // The curve comes from the PEM, so Create() needs none.
        ecdsa.ImportFromPem(privatePem);
        return Convert.ToBase64String(ecdsa.SignData(data, HashAlgorithmName.SHA256));
    }

    public static bool Verify(byte[] data, string signatureBase64, string publicSpkiBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicSpkiBase64), out _);
            return ecdsa.VerifyData(data, Convert.FromBase64String(signatureBase64.Trim()), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lowercase hex, matching the lowercased published hash it is compared with.
    /// </summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
