namespace Signage.Core.Licensing;

/// <summary>Unpadded URL-safe base64 (RFC 4648 section 5), as the signed tokens use it.</summary>
public static class Base64Url
{
    /// <summary>Encodes the bytes without padding, using '-' and '_'.</summary>
    public static string Encode(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Decodes unpadded base64url text; false for null or any text that is not base64url. Never throws.</summary>
    public static bool TryDecode(string? text, out byte[] bytes)
    {
        bytes = [];
        if (text is null || text.Length % 4 == 1 || text.AsSpan().ContainsAny("+/="))
        {
            return false;
        }
        var padded = text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4);
        var buffer = new byte[padded.Length / 4 * 3];
        if (!Convert.TryFromBase64String(padded, buffer, out var written))
        {
            return false;
        }
        bytes = buffer[..written];
        return true;
    }
}
