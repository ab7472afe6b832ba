using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Signage.Core.Identity;
using Signage.Player;
using Signage.Windows.Interop;

namespace Signage.Windows.Identity;

/// <summary>
/// Reads the platform components of the device fingerprint.
///
/// The UUID is the SMBIOS one from the firmware tables, with the registry
/// ComputerHardwareId as a stand-in when no SMBIOS UUID can be read. The install
/// identifier is the Windows ProductId.
///
/// The MAC set is chosen by the network adapter rules from the adapters found here.
/// </summary>
public sealed class WindowsIdentityComponentSource : IIdentityComponentSource
{
    private const string SystemInformationKey = @"SYSTEM\CurrentControlSet\Control\SystemInformation";
    private const string ComputerHardwareIdValue = "ComputerHardwareId";
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public Task<IdentityComponents> GetComponentsAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var mac = NetworkAdapterRules.SelectMacAddresses(EnumerateAdapters());
        // An empty string is used when neither source gives a value, so the fingerprint still
        // computes and every such machine shares the same UUID hash.
        var uuid = ReadSystemUuid() ?? ReadComputerHardwareId() ?? string.Empty;
        // ProductId is returned as null when it is not a string value or the key cannot be read.
        var install = ReadRegistryString(CurrentVersionKey, "ProductId") ?? string.Empty;

        return Task.FromResult(new IdentityComponents(mac, uuid, install));
    }

    /// <summary>
    /// Projects the adapter table down to the properties the rules look at.
    /// </summary>
    public static IReadOnlyList<PhysicalAdapterCandidate> EnumerateAdapters()
    {
        var result = new List<PhysicalAdapterCandidate>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            result.Add(new PhysicalAdapterCandidate(
                nic.Description ?? string.Empty,
                nic.NetworkInterfaceType,
                nic.GetPhysicalAddress().ToString()));
        }

        return result;
    }

    public static string? ReadSystemUuid()
    {
        // The provider signature is passed as this integer, and table id 0 requests the whole raw
        // SMBIOS data.
        const uint Rsmb = 0x52534D42; // 'RSMB' in the on-the-wire byte order.

        // The first call with a null buffer only returns the size needed; zero means the firmware
        // table is unavailable.
        var needed = NativeMethods.GetSystemFirmwareTable(Rsmb, 0, null, 0);
        if (needed == 0)
        {
            return null;
        }

        var buffer = new byte[needed];
        var copied = NativeMethods.GetSystemFirmwareTable(Rsmb, 0, buffer, needed);
        // A result larger than the buffer signals that the table grew between calls, so nothing
        // partial is parsed.
        if (copied == 0 || copied > needed)
        {
            return null;
        }

        return SmbiosSystemUuid.TryParse(buffer.AsSpan(0, (int)copied));
    }

    public static string? ReadComputerHardwareId()
    {
        var value = ReadRegistryString(SystemInformationKey, ComputerHardwareIdValue);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    internal static string? ReadRegistryString(string subKey, string name)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(name) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
