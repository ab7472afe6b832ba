using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Core.Licensing;

/// <summary>The subject and body of an activation or renewal email.</summary>
public sealed record ActivationEmailDraft(string Subject, string Body);

/// <summary>
/// A device-originated activation request: canonical JSON signed by the device identity
/// (ECDSA P-256). Every failure mode of untrusted
/// paste input is a <c>false</c> return, never an exception or crash.
/// </summary>
public static class ActivationRequestCodec
{
    /// <summary>
    /// Every code starts with this segment, and TryDecode rejects any other first segment using an
    /// ordinal, case-sensitive comparison.
    /// </summary>
    public const string Prefix = "LANDELIA1";
    /// <summary>
    /// 16 * 1024 = 16384 characters; longer input is rejected before any unwrapping or decoding.
    /// </summary>
    public const int MaxRequestCodeChars = 16 * 1024;
    public const string EmailSubject = "[OBRANIA-SIGNAGE-ACTIVATE-V1]";
    public const string RenewalEmailSubject = "[OBRANIA-SIGNAGE-RENEW-V1]";
    public const string ProductDisplayName = "Adaptive Solo";

    /// <summary>
    /// The canonical signed payload: all fields except the signature, in this fixed
    /// property order, compact (no whitespace), "trialTokenId" always present even when
    /// null.
    /// </summary>
    public static byte[] WriteCanonical(ActivationRequestEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before ToArray; reading inside this block
        // could return truncated bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Verification re-serializes the envelope here rather than keeping the pasted JSON, so
            // changing property names, order or formatting makes every earlier signature fail.
            writer.WriteStartObject();
            writer.WriteString("productId", envelope.ProductId);
            writer.WriteString("schemaVersion", envelope.SchemaVersion);
            // Default Guid format: lowercase with hyphens.
            writer.WriteString("requestId", envelope.RequestId.ToString());
            writer.WriteString("devicePublicKeyBase64Url", envelope.DevicePublicKeyBase64Url);
            writer.WriteString("hashedFingerprint", envelope.HashedFingerprint);
            writer.WriteNumber("identityAlgorithmVersion", envelope.IdentityAlgorithmVersion);
            // Null is written explicitly so the key is present either way and only its value
            // differs.
            if (envelope.TrialTokenId is { } tt)
                writer.WriteString("trialTokenId", tt.ToString());
            else
                writer.WriteNull("trialTokenId");
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Creates a ready-to-paste request code: canonical JSON of a caller-supplied
    /// <paramref name="unsigned"/> envelope (its <c>DeviceSignatureBase64Url</c> is
    /// ignored), signed with <paramref name="identity"/> and armoured into one chat paste.
    /// </summary>
    public static async Task<string> CreateRequestCodeAsync(ActivationRequestEnvelope unsigned, IDeviceIdentity identity, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(unsigned);
        ArgumentNullException.ThrowIfNull(identity);
        var canonical = WriteCanonical(unsigned);
        var signature = await identity.SignAsync(canonical, ct).ConfigureAwait(false);
        // Three dot-separated segments: prefix, base64url JSON, base64url signature. Base64url
        // contains no dots, so Split('.') yields exactly three.
        return Prefix + "." + Base64Url.Encode(canonical) + "." + Base64Url.Encode(signature);
    }

    /// <summary>Encodes a complete, already-signed envelope into a single paste-safe chat line. Pure.</summary>
    public static string Encode(ActivationRequestEnvelope signed)
    {
        ArgumentNullException.ThrowIfNull(signed);
        // The stored signature text is appended unchanged, so it must already be base64url over
        // these same canonical bytes.
        return Prefix + "." + Base64Url.Encode(WriteCanonical(signed)) + "." + signed.DeviceSignatureBase64Url;
    }

    /// <summary>
    /// Decodes a request code. Never throws on any untrusted input.
    /// Unwraps paste armour, validates base64url tokens and the <c>LANDELIA1</c> prefix,
    /// enforces field types and <see cref="MaxRequestCodeChars"/>.
    /// </summary>
    public static bool TryDecode(string? requestCode, out ActivationRequestEnvelope? envelope)
    {
        envelope = null;
        if (string.IsNullOrWhiteSpace(requestCode) || requestCode.Length > MaxRequestCodeChars)
            return false;

        var unwrapped = LicenseArmor.Unwrap(requestCode);
        var parts = unwrapped.Split('.');
        if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.Ordinal))
            return false;
        // The signature segment is only checked for valid base64url here and its raw text is kept;
        // success never implies a valid signature.
        if (!Base64Url.TryDecode(parts[1], out var json) || !Base64Url.TryDecode(parts[2], out _))
            return false;

        // A non-string GetString or non-number GetInt32 throws InvalidOperationException, and bad
        // GUIDs or out-of-range numbers throw FormatException. A JSON-null requestId reaches
        // Guid.Parse as null and throws ArgumentNullException.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            Guid? trialTokenId = null;
            // A missing or JSON-null trialTokenId both decode to null.
            if (root.TryGetProperty("trialTokenId", out var tt) && tt.ValueKind == JsonValueKind.String)
                trialTokenId = Guid.Parse(tt.GetString()!);

            envelope = new ActivationRequestEnvelope(
                root.GetProperty("productId").GetString()!,
                root.GetProperty("schemaVersion").GetString()!,
                Guid.Parse(root.GetProperty("requestId").GetString()!),
                root.GetProperty("devicePublicKeyBase64Url").GetString()!,
                root.GetProperty("hashedFingerprint").GetString()!,
                root.GetProperty("identityAlgorithmVersion").GetInt32(),
                trialTokenId,
                parts[2]);
            return true;
        }
        catch (JsonException) { return false; }
        catch (KeyNotFoundException) { return false; }
        catch (FormatException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (ArgumentNullException) { return false; }
    }

    /// <summary>
    /// Verifies <paramref name="envelope"/>'s device signature over the canonical bytes,
    /// using its embedded public key (IEEE P1363 format). Never throws.
    /// </summary>
    public static bool VerifySignature(ActivationRequestEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // A P-256 signature in IEEE P1363 form is r and s at 32 bytes each, 64 in total, so
        // DER-encoded signatures are rejected.
        if (!Base64Url.TryDecode(envelope.DeviceSignatureBase64Url, out var sig) || sig.Length != 64)
            return false;
        if (!Base64Url.TryDecode(envelope.DevicePublicKeyBase64Url, out var spki))
            return false;

        using var ecdsa = ECDsa.Create();
        // Malformed key bytes give false instead of an exception.
        try { ecdsa.ImportSubjectPublicKeyInfo(spki, out _); }
        catch (CryptographicException) { return false; }

        var canonical = WriteCanonical(envelope);
        return ecdsa.VerifyData(canonical, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// The mailto: draft the UI opens — subject tags the product.
    /// </summary>
    public static ActivationEmailDraft CreateEmailDraft(string requestCode, string purchaseEmail, string orderId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestCode);
        // An undecodable code still yields a draft, showing "(unreadable)" as the request ID.
        var requestId = TryDecode(requestCode, out var env) && env is not null ? env.RequestId.ToString() : "(unreadable)";
        var body = new StringBuilder()
            .Append("Product: ").Append(ProductDisplayName).Append('\n')
            .Append("Request version: ").Append(Prefix).Append('\n')
            .Append(CultureInfo.InvariantCulture, $"Request ID: {requestId}\n")
            .Append(CultureInfo.InvariantCulture, $"Purchase email: {purchaseEmail}\n")
            .Append(CultureInfo.InvariantCulture, $"Order ID: {orderId}\n")
            .Append("Device request code:\n").Append(requestCode).Append('\n')
            .ToString();
        return new ActivationEmailDraft(EmailSubject, body);
    }

    /// <summary>Renewal mailto: draft — subject tags the renewal flow.</summary>
    public static ActivationEmailDraft CreateRenewalEmailDraft(string requestCode, string purchaseEmail, string orderId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestCode);
        // The code is copied verbatim without decoding, so no request ID line appears.
        var body = new StringBuilder()
            .Append(CultureInfo.InvariantCulture, $"Purchase email: {purchaseEmail}\n")
            .Append(CultureInfo.InvariantCulture, $"Order ID: {orderId}\n")
            .Append("Device renewal code:\n").Append(requestCode).Append('\n')
            .ToString();
        return new ActivationEmailDraft(RenewalEmailSubject, body);
    }
}
