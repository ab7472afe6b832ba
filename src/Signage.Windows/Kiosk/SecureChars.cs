using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;

namespace Signage.Windows.Kiosk;

/// <summary>
/// Reading a SecureString back into characters.
///
/// A managed string would leave the password sitting in a heap that is never
/// zeroed, but SecureStringToGlobalAllocUnicode gives a buffer that can be
/// zeroed before it is freed.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SecureChars
{
    /// <summary>
    /// Copies the contents into a char array. The caller owns it and must
    /// clear it; the unmanaged buffer is zeroed and freed before this returns.
    /// </summary>
    internal static char[] ToCharArray(SecureString value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Starting at zero lets the finally free only a buffer that was actually allocated.
        IntPtr pointer = IntPtr.Zero;
        try
        {
            pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            // Length excludes the terminating null the unmanaged buffer also holds, so only the
            // characters are copied.
            var chars = new char[value.Length];
            Marshal.Copy(pointer, chars, 0, chars.Length);
            return chars;
        }
        finally
        {
            // Zeroes the buffer and only then releases it.
            if (pointer != IntPtr.Zero)
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }
}
