using System.Runtime.InteropServices;

namespace Signage.Windows.Interop;

/// <summary>
/// The Win32 calls the player and the device helper make: firmware tables, window chrome,
/// display power, monitors, local accounts, the LSA secret store and user profiles.
/// </summary>
internal static class NativeMethods
{
    /// <summary>Keeps the state set by <see cref="SetThreadExecutionState"/> until changed.</summary>
    internal const uint EsContinuous = 0x80000000;

    /// <summary>Keeps the system out of sleep.</summary>
    internal const uint EsSystemRequired = 0x00000001;

    /// <summary>Keeps the display on.</summary>
    internal const uint EsDisplayRequired = 0x00000002;

    /// <summary>MONITORINFO flag of the primary monitor.</summary>
    internal const uint MonitorInfoPrimary = 0x00000001;

    /// <summary>DWM attribute: dark title bar (Windows 10 20H1 and later).</summary>
    internal const int DwmUseImmersiveDarkMode = 20;

    /// <summary>The standard-user privilege level for NetUserAdd.</summary>
    internal const uint UserPrivUser = 1;

    /// <summary>Account flags: logon script runs (required), password never expires.</summary>
    internal const uint UfScript = 0x0001;
    internal const uint UfDontExpirePasswd = 0x10000;

    /// <summary>HRESULT of CreateProfile when the profile is already there.</summary>
    internal const int HResultAlreadyExists = unchecked((int)0x800700B7);

    private const uint PolicyAllAccess = 0x000F0FFF;

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature,
        uint firmwareTableId,
        byte[]? firmwareTableBuffer,
        uint bufferSize);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("kernel32.dll")]
    internal static extern uint SetThreadExecutionState(uint flags);

    internal delegate bool MonitorEnumProc(nint monitor, nint hdc, ref Rect rect, nint data);

    [DllImport("user32.dll")]
    internal static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserAdd(string? serverName, uint level, ref UserInfo1 buffer, out uint parameterError);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserDel(string? serverName, string userName);

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    internal static extern int CreateProfile(string userSid, string userName, char[] profilePath, uint profilePathSize);

    [DllImport("advapi32.dll")]
    private static extern uint LsaOpenPolicy(nint systemName, ref LsaObjectAttributes attributes, uint access, out nint policy);

    [DllImport("advapi32.dll")]
    private static extern uint LsaStorePrivateData(nint policy, ref LsaUnicodeString keyName, nint privateData);

    [DllImport("advapi32.dll")]
    private static extern uint LsaClose(nint handle);

    [DllImport("advapi32.dll")]
    private static extern int LsaNtStatusToWinError(uint status);

    /// <summary>Creates a standard local account whose password never expires.</summary>
    internal static void AddLocalUser(string name, char[] password)
    {
        // The password goes through an unmanaged buffer that is zeroed afterwards, never a string.
        var buffer = CopyToUnmanaged(password);
        try
        {
            var info = new UserInfo1
            {
                Name = name,
                Password = buffer,
                Privilege = UserPrivUser,
                Flags = UfScript | UfDontExpirePasswd,
            };
            var status = NetUserAdd(null, 1, ref info, out _);
            if (status != 0)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }
        }
        finally
        {
            ZeroFree(buffer, password.Length);
        }
    }

    /// <summary>Deletes a local account.</summary>
    internal static void DeleteLocalUser(string name)
    {
        var status = NetUserDel(null, name);
        if (status != 0)
        {
            throw new System.ComponentModel.Win32Exception(status);
        }
    }

    /// <summary>
    /// Stores <paramref name="secret"/> as the LSA private data named <paramref name="keyName"/>,
    /// or deletes it when <paramref name="secret"/> is null.
    /// </summary>
    internal static void StoreLsaSecret(string keyName, char[]? secret)
    {
        var attributes = new LsaObjectAttributes { Length = Marshal.SizeOf<LsaObjectAttributes>() };
        ThrowOnNtStatus(LsaOpenPolicy(0, ref attributes, PolicyAllAccess, out var policy));
        var name = CopyToUnmanaged(keyName.ToCharArray());
        var data = secret is null ? 0 : CopyToUnmanaged(secret);
        nint dataString = 0;
        try
        {
            var key = new LsaUnicodeString(name, keyName.Length);
            if (secret is not null)
            {
                dataString = Marshal.AllocHGlobal(Marshal.SizeOf<LsaUnicodeString>());
                Marshal.StructureToPtr(new LsaUnicodeString(data, secret.Length), dataString, false);
            }

            ThrowOnNtStatus(LsaStorePrivateData(policy, ref key, dataString));
        }
        finally
        {
            LsaClose(policy);
            Marshal.FreeHGlobal(name);
            if (dataString != 0) Marshal.FreeHGlobal(dataString);
            if (secret is not null) ZeroFree(data, secret.Length);
        }
    }

    private static void ThrowOnNtStatus(uint status)
    {
        if (status != 0)
        {
            throw new System.ComponentModel.Win32Exception(LsaNtStatusToWinError(status));
        }
    }

    private static nint CopyToUnmanaged(char[] chars)
    {
        // One extra zeroed character terminates the string for the APIs that read it that way.
        var buffer = Marshal.AllocHGlobal((chars.Length + 1) * sizeof(char));
        Marshal.Copy(chars, 0, buffer, chars.Length);
        Marshal.WriteInt16(buffer, chars.Length * sizeof(char), 0);
        return buffer;
    }

    private static void ZeroFree(nint buffer, int length)
    {
        for (var i = 0; i < (length + 1) * sizeof(char); i++)
        {
            Marshal.WriteByte(buffer, i, 0);
        }

        Marshal.FreeHGlobal(buffer);
    }

    /// <summary>A Win32 RECT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>A Win32 MONITORINFOEXW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor;
        public Rect WorkArea;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo1
    {
        public string Name;
        public nint Password;
        public uint PasswordAge;
        public uint Privilege;
        public string? HomeDirectory;
        public string? Comment;
        public uint Flags;
        public string? ScriptPath;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaUnicodeString(nint buffer, int characters)
    {
        public ushort Length = (ushort)(characters * sizeof(char));
        public ushort MaximumLength = (ushort)(characters * sizeof(char));
        public nint Buffer = buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaObjectAttributes
    {
        public int Length;
        public nint RootDirectory;
        public nint ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }
}
