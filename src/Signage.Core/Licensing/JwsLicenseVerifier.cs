using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Core.Licensing;

/// <summary>
/// Maps <c>kid</c> to a pinned P-256 (<c>ES256</c>) public key. A <c>kid</c> outside this map is not
/// found. Every <see cref="ECDsa"/> passed in is owned by the caller: this map borrows them and never
/// disposes them.
/// </summary>
public sealed class TrustedIssuerKeys
{
    private readonly Dictionary<string, ECDsa> _keys;

    public TrustedIssuerKeys(IReadOnlyDictionary<string, ECDsa> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Copied into a new ordinal map, so later edits to the caller's dictionary have no effect
        // here and kid lookups are case-sensitive.
        _keys = new Dictionary<string, ECDsa>(keys, StringComparer.Ordinal);
    }

    /// <summary>The recognized key ids, in no particular order.</summary>
    public IReadOnlyCollection<string> KeyIds => _keys.Keys;

    /// <summary>
    /// On a miss, key comes back null despite its non-nullable type, so callers must test the
    /// return value first. A null keyId throws rather than returning false.
    /// </summary>
    public bool TryGet(string keyId, out ECDsa key) => _keys.TryGetValue(keyId, out key!);
}

/// <summary>
/// Player-side verification of a license token: a compact JWS with the exact protected header
/// <c>{"alg":"ES256","typ":"LANDELIA-LIC","kid":...}</c>, checked against a pinned
/// <see cref="TrustedIssuerKeys"/> (<c>kid</c> → public key) map — never a caller- or file-supplied key.
/// </summary>
public sealed partial class JwsLicenseVerifier : ILicenseVerifier
{
    /// <summary>
    /// Longest extracted license token (armor stripped, whitespace elided) accepted before any base64
    /// decoding or signature work.
    /// </summary>
    public const int MaxLicenseTextChars = 16 * 1024;

    private readonly TrustedIssuerKeys _issuerKeys;
    private readonly string _expectedProductId;
    private readonly string _expectedSchemaVersion;
    private readonly IClock _clock;

    public JwsLicenseVerifier(
        TrustedIssuerKeys issuerKeys,
        string expectedProductId,
        IClock clock,
        string? expectedSchemaVersion = null)
    {
        ArgumentNullException.ThrowIfNull(issuerKeys);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedProductId);
        ArgumentNullException.ThrowIfNull(clock);
        _issuerKeys = issuerKeys;
        _expectedProductId = expectedProductId;
        // Without an explicit schema version, "1" is expected.
        _expectedSchemaVersion = expectedSchemaVersion ?? "1";
        _clock = clock;
    }

    private static LicenseVerifyResult Fail(LicenseVerifyFailure failure)
        => new(false, failure, null);

    private static HeaderRead ReadHeader(ReadOnlySpan<byte> utf8Json)
    {
        try
        {
            // The span is copied because JsonDocument.Parse takes memory, not a span. Invalid JSON
            // or invalid UTF-8 both surface as the JsonException caught below.
            using var doc = JsonDocument.Parse(utf8Json.ToArray());
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return HeaderRead.Malformed;
            }

            // alg gets a distinct verdict ahead of the rest of the header checks: an HS256 header with an
            // arbitrary kid still has to surface as AlgorithmRejected rather than a generic malformed read.
            if (!doc.RootElement.TryGetProperty("alg", out var algElement)
                || algElement.ValueKind != JsonValueKind.String
                || algElement.GetString() != "ES256")
            {
                return new HeaderRead(false, AlgorithmRejected: true, null);
            }

            // Only alg, kid and typ may appear, each as a JSON string. Any other property name
            // makes the header malformed.
            var propertyCount = 0;
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                propertyCount++;
                if (property.Name is "alg" or "kid" or "typ")
                {
                    if (property.Value.ValueKind != JsonValueKind.String)
                    {
                        return HeaderRead.Malformed;
                    }

                    continue;
                }

                return HeaderRead.Malformed;
            }

            // typ must equal the expected value exactly, with case-sensitive comparison.
            if (propertyCount != 3 || !doc.RootElement.TryGetProperty("typ", out var typElement)
                || typElement.GetString() != "LANDELIA-LIC")
            {
                return HeaderRead.Malformed;
            }

            var keyId = doc.RootElement.GetProperty("kid").GetString();
            // An empty kid would match no pinned key, so it is rejected here as malformed.
            return string.IsNullOrEmpty(keyId) ? HeaderRead.Malformed : new HeaderRead(true, false, keyId);
        }
        catch (JsonException)
        {
            return HeaderRead.Malformed;
        }
    }

    private readonly record struct HeaderRead(bool Ok, bool AlgorithmRejected, string? KeyId)
    {
        /// <summary>
        /// One shared failure value, since a malformed read carries no kid.
        /// </summary>
        public static HeaderRead Malformed { get; } = new(false, false, null);
    }
}
