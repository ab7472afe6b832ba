using System;
using System.Text;

namespace Signage.Core.Licensing;

/// <summary>
/// The ASCII-armor wrapper around a compact JWS license token. The delimiter lines are 7-bit ASCII
/// and the body lines are wrapped to 64 columns like PGP/PEM armor.
/// </summary>
public static class LicenseArmor
{
    public const string BeginMarker = "-----BEGIN OBRANIA LICENSE-----";
    public const string EndMarker = "-----END OBRANIA LICENSE-----";

    /// <summary>Body lines are wrapped at this many columns when armoring; the last line is whatever remains.</summary>
    public const int WrapColumns = 64;

    /// <summary>
    /// Wraps a compact JWS in the armor framing: the begin line, the token wrapped to
    /// <see cref="WrapColumns"/> columns, and the end line. Deterministic for a given input.
    /// </summary>
    public static string Wrap(string compactToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(compactToken);

        var sb = new StringBuilder();
        // Lines end in '\n' on every platform, so the same token always yields the same text.
        sb.Append(BeginMarker).Append('\n');
        for (var offset = 0; offset < compactToken.Length; offset += WrapColumns)
        {
            // The last line takes what remains. A 150-char token gives body lines of 64, 64 and 22
            // chars.
            sb.Append(compactToken.AsSpan(offset, Math.Min(WrapColumns, compactToken.Length - offset))).Append('\n');
        }

        sb.Append(EndMarker).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// The inverse of <see cref="Wrap"/>: strips the armor, keeping only what lies strictly between the
    /// begin and end lines (or everything after the begin line when no end line follows), then removes
    /// every embedded whitespace character (spaces, CR, LF, tabs). A blob carrying no armor framing at
    /// all is treated as a bare, whitespace-tolerant compact JWS.
    /// </summary>
    public static string Unwrap(string licenseText)
    {
        ArgumentNullException.ThrowIfNull(licenseText);

        var span = licenseText;

        // Only the first begin marker counts; any text before it is dropped.
        var begin = span.IndexOf(BeginMarker, StringComparison.Ordinal);
        if (begin >= 0)
        {
            var bodyStart = begin + BeginMarker.Length;
            // The search starts after the begin line, so an end marker placed earlier in the text
            // is ignored.
            var end = span.IndexOf(EndMarker, bodyStart, StringComparison.Ordinal);
            span = end < 0 ? span[bodyStart..] : span[bodyStart..end];
        }

        var sb = new StringBuilder(span.Length);
        foreach (var c in span)
        {
            // char.IsWhiteSpace also matches Unicode spaces, not just ASCII space, tab, CR and LF.
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
