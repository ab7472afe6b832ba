using System.Net.NetworkInformation;

namespace Signage.Core.Identity;

/// <summary>
/// One network adapter as the platform reports it, reduced to what <see cref="NetworkAdapterRules"/> looks at.
/// </summary>
/// <param name="Description">The adapter's description (Windows) or device path (Linux).</param>
/// <param name="Type">The adapter's interface type.</param>
/// <param name="MacAddress">The hardware address in any separator form; empty when there is none.</param>
public sealed record PhysicalAdapterCandidate(string Description, NetworkInterfaceType Type, string MacAddress);
