namespace Signage.Core.Sync;

/// <summary>
/// Finder-like 自然排序比較器（不分大小寫，數值段按數值排序）。
/// 直接使用 string.Compare 會因 ICU/glibc 處理方式不同造成跨平台不一致，
/// 因此改為自訂比較器確保 Windows、macOS 與 Linux 排序結果完全一致。
/// 規則：
/// 1. 逐字元比較，字母一律不分大小寫。
/// 2. 連續數字段（digit run）視為單一數值進行比較（去除前導零後按長度，再逐段字典序）。
/// 3. 其餘皆相同時退回 ordinal 排序以保證結果穩定。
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

        // null 視為最小值。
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
                // 取出連續數字段區間 [startX, endX) 和 [startY, endY)。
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

                // 去除前導零後按長度、再逐字典序比較，確保 "10" 必然大於 "9"。
                var numX = x.AsSpan(startX, ix - startX).TrimStart('0');
                var numY = y.AsSpan(startY, iy - startY).TrimStart('0');

                // 兩段去除前導零後長度不同即可直接判定大小。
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
                continue; // 數字段結束，繼續比較後續文字。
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

        // 前綴範圍相同：較長者排在後面。
        if (ix < x.Length)
        {
            return 1;
        }

        if (iy < y.Length)
        {
            return -1;
        }

        // 整體相同但大小寫不同時（如 "A" vs "a"）退回 ordinal 排序，確保結果穩定。
        return string.Compare(x, y, StringComparison.Ordinal);
    }
}
