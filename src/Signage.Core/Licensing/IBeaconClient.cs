using System.Text.Json;
using System.Text.Json.Nodes;
using Signage.Core.Licensing;

namespace Signage.Core.Licensing;

/// <summary>
/// Status/revocation beacon client. <see cref="FetchAsync"/> retrieves the signed beacon document.
/// </summary>
public interface IBeaconClient
{
    /// <summary>
    /// Returns the raw signed text; checking the signature belongs to the verifier.
    /// </summary>
    Task<string> FetchAsync(CancellationToken ct);
}
