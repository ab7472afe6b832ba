namespace Signage.Core.Models;

/// <summary>
/// A resolved geographic location, carrying the attribution of the dataset it came from.
/// </summary>
public sealed record ResolvedLocation(
    string DisplayName,
    double Latitude,
    double Longitude,
    string DatasetAttribution,
    bool WasAmbiguous);
