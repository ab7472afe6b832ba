using System.Globalization;
using System.Net.NetworkInformation;

namespace Signage.Core.Identity;

/// <summary>
/// Chooses the MAC addresses that feed the device fingerprint: physical adapters only, so that
/// VPN clients, hypervisors and tunnels coming and going do not change the identity.
/// </summary>
public static class NetworkAdapterRules
{
    /// <summary>Description fragments (case-insensitive) that mark a virtual or VPN adapter.</summary>
    private static readonly string[] VirtualMarkers =
    [
        "virtual", "vpn", "tunnel", "tap-", "pseudo", "miniport", "loopback",
    ];

    /// <summary>
    /// The MAC addresses of the physical adapters among <paramref name="adapters"/>, normalized
    /// (upper-case hex, no separators), sorted and without repeats.
    /// </summary>
    public static IReadOnlyList<string> SelectMacAddresses(IReadOnlyList<PhysicalAdapterCandidate> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        var kept = adapters
            .Where(adapter => adapter.Type is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Where(adapter => !VirtualMarkers.Any(marker =>
                (adapter.Description ?? string.Empty).Contains(marker, StringComparison.OrdinalIgnoreCase)))
            .Select(adapter => FingerprintAlgorithmV1.NormalizeMac(adapter.MacAddress))
            .Where(IsUniversallyAdministered);
        return FingerprintAlgorithmV1.NormalizeMacs(kept);
    }

    /// <summary>
    /// True for a six-byte address that is not all zeros and whose first octet does not have the
    /// locally-administered bit (0x02) set.
    /// </summary>
    private static bool IsUniversallyAdministered(string mac) =>
        mac.Length == 12
        && mac.Trim('0').Length > 0
        && byte.TryParse(mac.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var first)
        && (first & 0x02) == 0;
}
