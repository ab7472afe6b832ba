/*
 * Turns a typed ZIP code or city into a location, or null.
 */
using Signage.Core.Models;

namespace Signage.Core.Contracts;

/// <summary>
/// ZIP/city lookup.
/// </summary>
public interface ILocationResolver
{
    Task<ResolvedLocation?> ResolveAsync(string zipOrCityInput, CancellationToken ct);
}
