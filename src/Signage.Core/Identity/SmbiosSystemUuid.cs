namespace Signage.Core.Identity;

/// <summary>
/// Reads the system UUID out of a raw SMBIOS table, as Windows returns it for the 'RSMB'
/// firmware table provider: an 8-byte header (calling method, major and minor version, DMI
/// revision, table length) followed by the structure table.
/// </summary>
public static class SmbiosSystemUuid
{
    private const int HeaderLength = 8;
    private const byte SystemInformationType = 1;
    private const byte EndOfTableType = 127;
    private const int UuidOffset = 0x08;
    private const int UuidLength = 16;

    /// <summary>
    /// The type-1 (System Information) UUID in its usual text form, upper case, with the first
    /// three fields read little-endian; null when the table holds no type-1 structure with a
    /// UUID, or the UUID is all zeros (not set) or all FF (not present).
    /// </summary>
    public static string? TryParse(ReadOnlySpan<byte> rawSmbiosData)
    {
        if (rawSmbiosData.Length < HeaderLength)
        {
            return null;
        }

        // The header's own length field bounds the table, never past the bytes actually given.
        var declared = (int)Math.Min(
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(rawSmbiosData[4..]),
            (uint)(rawSmbiosData.Length - HeaderLength));
        var table = rawSmbiosData.Slice(HeaderLength, declared);

        var position = 0;
        // Each structure is a formatted area (type, length, handle, fields) followed by its string
        // set, which ends with two zero bytes.
        while (position + 4 <= table.Length)
        {
            var type = table[position];
            var length = table[position + 1];
            if (length < 4 || position + length > table.Length)
            {
                return null;
            }

            if (type == SystemInformationType)
            {
                if (length < UuidOffset + UuidLength)
                {
                    return null;
                }

                var uuid = table.Slice(position + UuidOffset, UuidLength);
                if (!uuid.ContainsAnyExcept((byte)0x00) || !uuid.ContainsAnyExcept((byte)0xFF))
                {
                    return null;
                }

                // Guid's byte constructor reads the first three fields little-endian, as SMBIOS
                // 2.6 and later store them.
                return new Guid(uuid).ToString("D").ToUpperInvariant();
            }

            if (type == EndOfTableType)
            {
                return null;
            }

            // Skip the string set: find the double zero after the formatted area.
            var strings = position + length;
            while (strings + 1 < table.Length && (table[strings] != 0 || table[strings + 1] != 0))
            {
                strings++;
            }

            position = strings + 2;
        }

        return null;
    }
}
