using System.Globalization;
using System.IO;
using System.Text.Json;
using Signage.Core.Models;

namespace Signage.Core.Licensing;

/// <summary>
/// Deterministic writers and readers for the two signed license sections, the protected header and
/// the payload.
/// </summary>
public static class LicenseJson
{
    /// <summary>The required value of the protected header <c>typ</c>.</summary>
    public const string HeaderType = "LANDELIA-LIC";

    /// <summary>The only accepted signature algorithm.</summary>
    public const string AlgorithmEs256 = "ES256";

    /// <summary>
    /// Wire value of <see cref="LicenseType.Trial"/>. The payload carries the type as an explicit
    /// string rather than relying on enum ordinal ordering.
    /// </summary>
    public const string TrialTypeName = "trial";

    /// <summary>Wire value of <see cref="LicenseType.Perpetual"/>.</summary>
    public const string PerpetualTypeName = "perpetual";

    /// <summary>
    /// Property order alg, kid, typ is fixed and the writer is unindented, so the same inputs
    /// always give the same header bytes.
    /// </summary>
    public static byte[] WriteHeader(string keyId, string headerType = HeaderType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes its buffered output, before
        // ToArray reads the stream; reading inside the block could return truncated JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("alg", AlgorithmEs256);
            writer.WriteString("kid", keyId);
            writer.WriteString("typ", headerType);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    public static byte[] WritePayload(LicensePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("schemaVersion", payload.SchemaVersion);
            // Guid.ToString() gives the hyphenated "D" form, which Guid.Parse in TryReadPayload
            // accepts.
            writer.WriteString("licenseId", payload.LicenseId.ToString());
            writer.WriteString("productId", payload.ProductId);
            writer.WriteNumber("entitledMajorVersion", payload.EntitledMajorVersion);
            writer.WriteString("entitlementId", payload.EntitlementId.ToString());
            writer.WriteString("devicePublicKeyThumbprint", payload.DevicePublicKeyThumbprint);
            writer.WriteString("enrollmentFingerprint", payload.EnrollmentFingerprintHash);
            writer.WriteNumber("identityPolicyVersion", payload.IdentityPolicyVersion);
            writer.WriteString("issuedAtUtc", FormatTimestamp(payload.IssuedAtUtc));
            // A null cap is left out rather than written as JSON null; the reader maps an absent
            // property back to null.
            if (payload.UpdatesUntilUtc is { } updatesUntil)
            {
                writer.WriteString("updatesUntilUtc", FormatTimestamp(updatesUntil));
            }
            writer.WriteString("licenseType",
                payload.LicenseType == LicenseType.Trial ? TrialTypeName : PerpetualTypeName);
            // `expiresAtUtc` is written only for trial licenses; a perpetual license leaves it out.
            if (payload.LicenseType == LicenseType.Trial && payload.ExpiresAtUtc is { } expiresAt)
            {
                writer.WriteString("expiresAtUtc", FormatTimestamp(expiresAt));
            }
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>Returns false rather than throwing, because callers pass untrusted parsed input.</summary>
    public static bool TryReadPayload(ReadOnlySpan<byte> utf8Json, out LicensePayload? payload)
    {
        payload = null;
        try
        {
            // JsonDocument.Parse cannot hold a span, so the bytes are copied into an array first.
            using var document = JsonDocument.Parse(utf8Json.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // The comparison is ordinal and case-sensitive, so "Trial" or "PERPETUAL" is rejected
            // rather than mapped.
            var typeName = GetString(root, "licenseType");
            LicenseType licenseType;
            if (string.Equals(typeName, TrialTypeName, StringComparison.Ordinal))
            {
                licenseType = LicenseType.Trial;
            }
            else if (string.Equals(typeName, PerpetualTypeName, StringComparison.Ordinal))
            {
                licenseType = LicenseType.Perpetual;
            }
            else
            {
                return false;
            }

            DateTimeOffset? expiresAt = null;
            // An explicit JSON null here fails the String check and rejects the whole payload;
            // only absence means no value.
            if (root.TryGetProperty("expiresAtUtc", out var expiresElement))
            {
                if (expiresElement.ValueKind != JsonValueKind.String)
                {
                    return false;
                }
                expiresAt = ParseTimestamp(expiresElement.GetString()!);
            }

            DateTimeOffset? updatesUntilUtc = null;
            if (root.TryGetProperty("updatesUntilUtc", out var updatesElement))
            {
                if (updatesElement.ValueKind != JsonValueKind.String)
                {
                    return false;
                }
                updatesUntilUtc = ParseTimestamp(updatesElement.GetString()!);
            }

            // Guid.Parse, ParseExact and GetInt32 throw FormatException on bad text or an
            // out-of-range number, and missing required claims throw KeyNotFoundException. The
            // catch blocks below turn each of these into false.
            payload = new LicensePayload(
                SchemaVersion: GetString(root, "schemaVersion"),
                LicenseId: Guid.Parse(GetString(root, "licenseId")),
                ProductId: GetString(root, "productId"),
                EntitledMajorVersion: GetInt(root, "entitledMajorVersion"),
                EntitlementId: Guid.Parse(GetString(root, "entitlementId")),
                DevicePublicKeyThumbprint: GetString(root, "devicePublicKeyThumbprint"),
                EnrollmentFingerprintHash: GetString(root, "enrollmentFingerprint"),
                IdentityPolicyVersion: GetInt(root, "identityPolicyVersion"),
                IssuedAtUtc: ParseTimestamp(GetString(root, "issuedAtUtc")),
                LicenseType: licenseType,
                ExpiresAtUtc: expiresAt,
                UpdatesUntilUtc: updatesUntilUtc);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (KeyNotFoundException)
        {
            return false;
        }
    }

    // Timestamps are second-precision and normalized to UTC on write so the signed bytes are stable
    // across hosts in different offsets, and parsed back as invariant UTC.
    public static string FormatTimestamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal with AdjustToUniversal returns a zero offset, so a parsed value compares
    /// equal to the one that was formatted. Sub-second precision is already dropped on write.
    /// </summary>
    public static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.ParseExact(
            value,
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    // Required claims throw on absence or a type mismatch rather than returning a default: a payload
    // missing one of these is malformed, not a trial license, and coercing it would invent behavior.
    private static string GetString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            throw new KeyNotFoundException(name);
        }
        return element.GetString()!;
    }

    private static int GetInt(JsonElement root, string name)
    {
        // A non-integer or out-of-range number passes this check, then GetInt32 throws
        // FormatException, which TryReadPayload catches.
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Number)
        {
            throw new KeyNotFoundException(name);
        }
        return element.GetInt32();
    }
}
