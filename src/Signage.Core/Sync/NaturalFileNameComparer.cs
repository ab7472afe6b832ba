namespace Signage.Core.Sync;

/// <summary>
/// A Finder-like natural-order comparer (case-insensitive, digit runs compared by value).
/// string.Compare alone differs between platforms, as ICU and glibc handle it differently,
/// so this comparer gives exactly the same order on Windows, macOS and Linux.
/// Rules:
/// 1. Characters are compared one by one, letters always case-insensitively.
/// 2. A digit run is compared as one number (by length once leading zeros are dropped, then
///    digit by digit).
/// 3. When all else is equal, ordinal order decides, so the result is stable.
/// </summary>
public sealed class NaturalFileNameComparer : IComparer<string?>
{
    public static readonly NaturalFileNameComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        // null counts as the smallest value.
        if (x is null)
        {
            return -1;
        }
        if (y is null)
        {
            return 1;
        }

        var ix = 0;
        var iy = 0;

        while (ix < x.Length && iy < y.Length)
        {
            var cx = x[ix];
            var cy = y[iy];

            if (char.IsAsciiDigit(cx) && char.IsAsciiDigit(cy))
            {
                // Takes the digit runs [startX, endX) and [startY, endY).
                var startX = ix;
                while (ix < x.Length && char.IsAsciiDigit(x[ix]))
                {
                    ix++;
                }

                var startY = iy;
                while (iy < y.Length && char.IsAsciiDigit(y[iy]))
                {
                    iy++;
                }

                // Compared by length once leading zeros are dropped, then digit by digit, so "10" is
                // always greater than "9".
                var numX = x.AsSpan(startX, ix - startX).TrimStart('0');
                var numY = y.AsSpan(startY, iy - startY).TrimStart('0');

                // Runs of different length without their leading zeros are decided by length alone.
                if (numX.Length != numY.Length)
                {
                    // "010" and "9" trim to "10" and "9"; the longer run is the larger number.
                    return numX.Length - numY.Length;
                }

                var cmp = numX.SequenceCompareTo(numY);
                if (cmp != 0)
                {
                    return cmp;
                }

                // Equal values with different leading zeros, such as "07" and "7", fall through as
                // equal here and are separated only by the final ordinal tie-break.
                continue; // The digit run is done; the text after it is compared next.
            }

            // ToUpperInvariant keeps letter case out of the order independently of the current
            // culture.
            var oc = char.ToUpperInvariant(cx).CompareTo(char.ToUpperInvariant(cy));
            if (oc != 0)
            {
                return oc;
            }

            ix++;
            iy++;
        }

        // Equal up to the shorter one's end: the longer one sorts after.
        if (ix < x.Length)
        {
            return 1;
        }

        if (iy < y.Length)
        {
            return -1;
        }

        // Equal but for case (such as "A" and "a"): ordinal order decides, so the result is stable.
        return string.Compare(x, y, StringComparison.Ordinal);
    }
}
