using System.Net.NetworkInformation;
using Signage.Core.Identity;

namespace Signage.Linux.Identity;

/// <summary>
/// Reads the platform components of the device fingerprint on Linux: the physical adapters'
/// MAC addresses from /sys/class/net (through <see cref="NetworkAdapterRules"/>), the SMBIOS
/// system UUID from /sys/class/dmi/id/product_uuid and /etc/machine-id as the install identifier.
/// </summary>
public sealed class LinuxIdentityComponentSource : IIdentityComponentSource
{
    /// <inheritdoc />
    public Task<IdentityComponents> GetComponentsAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var mac = NetworkAdapterRules.SelectMacAddresses(EnumerateAdapters("/sys/class/net"));
        // product_uuid is readable by root only on most distributions; empty when it can't be read.
        var uuid = ReadTrimmed("/sys/class/dmi/id/product_uuid") ?? string.Empty;
        var install = ReadTrimmed("/etc/machine-id") ?? string.Empty;

        return Task.FromResult(new IdentityComponents(mac, uuid, install));
    }

    /// <summary>
    /// The adapters under <paramref name="netRoot"/>; each description is the device path the
    /// entry links to, so virtual devices (/sys/devices/virtual/...) are dropped by the rules.
    /// </summary>
    public static IReadOnlyList<PhysicalAdapterCandidate> EnumerateAdapters(string netRoot)
    {
        var result = new List<PhysicalAdapterCandidate>();
        if (!Directory.Exists(netRoot)) return result;

        foreach (var entry in Directory.EnumerateFileSystemEntries(netRoot))
        {
            var device = new DirectoryInfo(entry).ResolveLinkTarget(true)?.FullName ?? entry;
            // ARPHRD types: 1 is Ethernet (Wi-Fi too), 772 loopback; the rest are tunnels and the like.
            var type = ReadTrimmed(Path.Combine(entry, "type")) switch
            {
                "1" => Directory.Exists(Path.Combine(entry, "wireless"))
                    ? NetworkInterfaceType.Wireless80211
                    : NetworkInterfaceType.Ethernet,
                "772" => NetworkInterfaceType.Loopback,
                _ => NetworkInterfaceType.Tunnel,
            };
            result.Add(new PhysicalAdapterCandidate(device, type, ReadTrimmed(Path.Combine(entry, "address")) ?? string.Empty));
        }

        return result;
    }

    private static string? ReadTrimmed(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
