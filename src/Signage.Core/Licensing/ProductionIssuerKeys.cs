using System.Security.Cryptography;

namespace Signage.Core.Licensing;

/// <summary>
/// The compiled production license issuer public key. It is public, so baking it into an auditable
/// source constant is correct. <see cref="KeyIdMatchesPublicKey"/> is the standing guard: it fails
/// if the embedded PEM drifts off the pinned id.
/// </summary>
public static class ProductionIssuerKeys
{
    public const string KeyId = "landelia-solo-A4FT2HaGzQi4";

    /// <summary>Public, so embedding it at rest is safe.</summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE41wgfSisUIckoPfqbLRApto9l/rk\n" +
        "aGxQ0CWYaTkPf3FgdoanVnSei1/YUtFyZJ0sIr8SPVSaYlX/XYucEau74w==\n" +
        "-----END PUBLIC KEY-----";

    public static ECDsa CreateKey()
    {
        // The caller owns and disposes the returned key. On a failed import it is disposed here so
        // it is not leaked.
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(PublicKeyPem);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the production trust bundle around the given key, keyed by <see cref="KeyId"/>.
    /// </summary>
    public static TrustedIssuerKeys CreateBundle(ECDsa productionKey)
    {
        ArgumentNullException.ThrowIfNull(productionKey);

        // The kid lookup is ordinal, so a header kid must match KeyId exactly, including case.
        return new TrustedIssuerKeys(
            new Dictionary<string, ECDsa>(StringComparer.Ordinal) { [KeyId] = productionKey });
    }

    public static bool KeyIdMatchesPublicKey()
    {
        using var key = CreateKey();
        var publicKeyInfo = key.ExportSubjectPublicKeyInfo();
        // The id is the prefix plus the first 12 characters of the base64url SHA-256 of the key's
        // SubjectPublicKeyInfo. Replacing the PEM therefore requires recomputing KeyId.
        var derivedKeyId = "landelia-solo-" + Base64Url.Encode(SHA256.HashData(publicKeyInfo)).Substring(0, 12);
        return string.Equals(derivedKeyId, KeyId, StringComparison.Ordinal);
    }
}
