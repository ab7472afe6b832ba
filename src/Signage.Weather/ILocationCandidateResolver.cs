using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Weather;

/// <summary>
/// Optional capability: surface more than one geocoded candidate for a single input.
/// </summary>
public interface ILocationCandidateResolver : ILocationResolver
{
    /// <summary>
    /// Best-first list of resolved candidates. An empty list means no match; a single
    /// entry means the geocoder was unambiguous.
    /// </summary>
    Task<IReadOnlyList<ResolvedLocation>> ResolveCandidatesAsync(string zipOrCityInput, CancellationToken ct);
}
