/*
 * Derives a lowercase hex SHA-256 device fingerprint from MAC addresses, an SMBIOS UUID and a
 * product ID, plus separate hashes for single MAC or UUID values. Inputs are normalized first, so
 * differences in case, separators, braces, surrounding whitespace, order or duplicates give the
 * same hash. Each hash input starts with its own ASCII domain prefix, so fingerprint and anchor
 * hashes of the same data differ.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Signage.Core.Identity;

public static class FingerprintAlgorithmV1
{
    public const string FingerprintDomain = "obrania-signage-fp-v1";
    public const string AnchorDomain = "obrania-signage-anchor-v1";

    public static int Version => 1;

    public static IReadOnlyList<string> NormalizeMacs(IEnumerable<string> macs)
    {
        ArgumentNullException.ThrowIfNull(macs);
        // The ordinal sorted set drops duplicates and fixes the order, so "aa:bb" and "AA-BB",
        // listed in any order, become the single entry "AABB".
        var normalized = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var mac in macs)
        {
            var value = NormalizeMac(mac);
            if (value.Length > 0) normalized.Add(value);
        }

        return [.. normalized];
    }

    public static string NormalizeMac(string mac)
    {
        // Null or blank input gives an empty string, which NormalizeMacs then skips.
        if (string.IsNullOrWhiteSpace(mac)) return string.Empty;

        var builder = new StringBuilder(mac.Length);
        foreach (var character in mac)
        {
            // Only ASCII letters and digits are kept, so "00:1a-2B" becomes "001A2B".
            if (char.IsAsciiLetterOrDigit(character))
                builder.Append(char.ToUpperInvariant(character));
        }

        return builder.ToString();
    }

    public static string NormalizeUuid(string? uuid)
        => (uuid ?? string.Empty).Trim().Trim('{', '}').ToLowerInvariant();

    public static string NormalizeProductId(string? productId)
        => (productId ?? string.Empty).Trim();

    public static string Compute(IdentityComponents components)
    {
        ArgumentNullException.ThrowIfNull(components);

        var macs = NormalizeMacs(components.PhysicalMacAddresses);
        var uuid = NormalizeUuid(components.SmbiosSystemUuid);
        var productId = NormalizeProductId(components.ProductId);

        using var stream = new MemoryStream();
        stream.Write(Encoding.ASCII.GetBytes(FingerprintDomain));
        WriteField(stream, Version.ToString(CultureInfo.InvariantCulture));
        WriteField(stream, productId);
        WriteField(stream, uuid);
        // The count comes before the MACs, so the number of addresses is part of the hash.
        WriteField(stream, macs.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var mac in macs) WriteField(stream, mac);

        return Convert.ToHexStringLower(SHA256.HashData(stream.ToArray()));
    }

    public static string HashAnchor(string kind, string normalizedValue)
    {
        using var stream = new MemoryStream();
        stream.Write(Encoding.ASCII.GetBytes(AnchorDomain));
        WriteField(stream, kind);
        WriteField(stream, normalizedValue);
        return Convert.ToHexStringLower(SHA256.HashData(stream.ToArray()));
    }

    public static string HashMac(string mac) => HashAnchor("mac", NormalizeMac(mac));
    public static string HashUuid(string uuid) => HashAnchor("uuid", NormalizeUuid(uuid));

    private static void WriteField(Stream destination, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[sizeof(uint)];
        // A 4-byte big-endian length prefix keeps fields apart, so the fields ("ab","c") and
        // ("a","bc") hash differently.
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)bytes.Length);
        destination.Write(length);
        destination.Write(bytes);
    }
}

public sealed record IdentityComponents(
    IReadOnlyList<string> PhysicalMacAddresses,
    string SmbiosSystemUuid,
    string ProductId);
