using System.Security.Cryptography;
using System.Text;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Core.Licensing;

public sealed partial class JwsLicenseVerifier
{
    /// <summary>
    /// Checks an armored or bare licence token against the pinned issuer keys and this device. Untrusted
    /// text never makes it throw: every fault maps to one <see cref="LicenseVerifyFailure"/>.
    /// </summary>
    public LicenseVerifyResult Verify(string licenseText, DeviceIdentitySnapshot thisDevice)
    {
        ArgumentNullException.ThrowIfNull(thisDevice);
        if (string.IsNullOrEmpty(licenseText))
        {
            return Fail(LicenseVerifyFailure.MalformedPayload);
        }

        var token = LicenseArmor.Unwrap(licenseText);
        if (token.Length > MaxLicenseTextChars)
        {
            return Fail(LicenseVerifyFailure.MalformedPayload);
        }

        var segments = token.Split('.');
        if (segments.Length != 3
            || !Base64Url.TryDecode(segments[0], out var headerBytes)
            || !Base64Url.TryDecode(segments[1], out var payloadBytes)
            || !Base64Url.TryDecode(segments[2], out var signature))
        {
            return Fail(LicenseVerifyFailure.MalformedPayload);
        }

        var header = ReadHeader(headerBytes);
        if (header.AlgorithmRejected)
        {
            return Fail(LicenseVerifyFailure.UnknownAlgorithm);
        }
        if (!header.Ok)
        {
            return Fail(LicenseVerifyFailure.MalformedPayload);
        }
        if (!_issuerKeys.TryGet(header.KeyId!, out var key))
        {
            return Fail(LicenseVerifyFailure.UnknownKeyId);
        }

        // ES256 signs the ASCII of "header.payload" as sent, with the 64-byte IEEE P1363 signature form.
        var signingInput = Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]);
        bool signatureOk;
        try
        {
            signatureOk = signature.Length == 64
                && key.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            signatureOk = false;
        }
        if (!signatureOk)
        {
            return Fail(LicenseVerifyFailure.BadSignature);
        }

        if (!LicenseJson.TryReadPayload(payloadBytes, out var payload) || payload is null)
        {
            return Fail(LicenseVerifyFailure.MalformedPayload);
        }
        if (!string.Equals(payload.ProductId, _expectedProductId, StringComparison.Ordinal))
        {
            return Fail(LicenseVerifyFailure.WrongProduct);
        }
        if (!string.Equals(payload.SchemaVersion, _expectedSchemaVersion, StringComparison.Ordinal))
        {
            return Fail(LicenseVerifyFailure.MalformedPayload);
        }
        if (!string.Equals(payload.DevicePublicKeyThumbprint, thisDevice.DevicePublicKeyThumbprint, StringComparison.Ordinal)
            || !string.Equals(payload.EnrollmentFingerprintHash, thisDevice.EnrollmentFingerprintHash, StringComparison.Ordinal))
        {
            return Fail(LicenseVerifyFailure.DeviceMismatch);
        }
        if (payload.ExpiresAtUtc is { } expiresAt && expiresAt <= _clock.UtcNow)
        {
            return Fail(LicenseVerifyFailure.Expired);
        }

        return new LicenseVerifyResult(true, LicenseVerifyFailure.None, payload);
    }
}
