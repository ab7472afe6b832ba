using System.Globalization;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Weather;

/// <summary>One row of the bundled gazetteer — zip, city, state, coordinates.</summary>
public sealed record UsPlaceRow(string Zip, string City, string State, double Latitude, double Longitude);

/// <summary>
/// US ZIP/city → coordinates against the bundled offline gazetteer
/// (zip,city,state,latitude,longitude). Matching is offline, exact, and
/// case-insensitive with no fuzzy or partial matches: a 5-digit zip, "City, ST", or a bare
/// city name.
/// </summary>
public sealed class UsZipCityLocationResolver : ILocationCandidateResolver
{
    private readonly IReadOnlyList<UsPlaceRow> _rows;
    private readonly string _attribution;

    public UsZipCityLocationResolver(IReadOnlyList<UsPlaceRow> rows, string datasetAttribution)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The attribution must be non-blank because it becomes the Source of every resolved
        // location.
        ArgumentException.ThrowIfNullOrWhiteSpace(datasetAttribution);
        _rows = rows;
        _attribution = datasetAttribution;
    }

    /// <summary>
    /// Loads a gazetteer from a stream. Blank and '#'-prefixed lines are skipped.
    /// Each data line is zip,city,state,latitude,longitude; malformed
    /// lines are ignored rather than failing the whole load.
    /// </summary>
    public static async Task<UsZipCityLocationResolver> LoadAsync(
        Stream csv, string datasetAttribution, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(csv);
        var rows = new List<UsPlaceRow>();
        // leaveOpen keeps the caller's stream open, so the caller remains responsible for
        // disposing it. The path overload disposes the stream it opens.
        using var reader = new StreamReader(csv, leaveOpen: true);
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (ParseRow(line) is { } row)
            {
                rows.Add(row);
            }
        }

        return new UsZipCityLocationResolver(rows, datasetAttribution);
    }

    /// <summary>Convenience overload that opens the gazetteer CSV from disk.</summary>
    public static async Task<UsZipCityLocationResolver> LoadAsync(
        string csvPath, string datasetAttribution, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(csvPath);
        await using FileStream stream = new(csvPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return await LoadAsync(stream, datasetAttribution, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Returns the location only for an unambiguous result (exactly one match); more than one
    /// candidate yields <c>null</c> so the caller surfaces ambiguity through
    /// <see cref="ResolveCandidatesAsync"/> instead of silently picking a city. Blank input
    /// also yields <c>null</c>.
    /// </remarks>
    public Task<ResolvedLocation?> ResolveAsync(string zipOrCityInput, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        List<UsPlaceRow> matches = Match(zipOrCityInput);
        // Both zero matches and several matches give null, so null alone does not tell "unknown"
        // from "ambiguous".
        return Task.FromResult<ResolvedLocation?>(matches.Count == 1 ? ToLocation(matches[0], false) : null);
    }

    /// <inheritdoc />
    /// <remarks>All matches, distinct and alphabetical by state then city; each flags <c>WasAmbiguous</c> when more than one matched.</remarks>
    public Task<IReadOnlyList<ResolvedLocation>> ResolveCandidatesAsync(string zipOrCityInput, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        List<UsPlaceRow> matches = Match(zipOrCityInput);
        // A single match is reported with WasAmbiguous false, and no match gives an empty list.
        bool ambiguous = matches.Count > 1;
        List<ResolvedLocation> candidates = [];
        candidates.AddRange(matches.Select(m => ToLocation(m, ambiguous)));
        return Task.FromResult<IReadOnlyList<ResolvedLocation>>(candidates.AsReadOnly());
    }

    /// <summary>Exact, case-insensitive match against the in-memory gazetteer; blank input matches nothing.</summary>
    private List<UsPlaceRow> Match(string? input)
    {
        string? query = input?.Trim();
        if (string.IsNullOrEmpty(query))
        {
            return [];
        }

        // Five ASCII digits is a ZIP: exact zip match only. There is no partial or fuzzy
        // matching anywhere.
        if (query.Length == 5 && query.All(char.IsAsciiDigit))
        {
            // A five-digit query is tried only as a ZIP, never as a city name. One ZIP can still
            // yield several city/state places.
            return DistinctPlaces(_rows.Where(r => string.Equals(r.Zip, query, StringComparison.Ordinal)));
        }

        // "City, ST" splits on the FIRST comma only: the state is the remainder after it,
        // trimmed. Multi-city resolution uses this exact state; there is no "first match".
        int comma = query.IndexOf(',', StringComparison.Ordinal);
        // Only the first comma splits the input. "Springfield, IL, USA" gives the state "IL, USA",
        // which matches no row.
        if (comma >= 0)
        {
            string city = query[..comma].Trim();
            string state = query[(comma + 1)..].Trim();
            // "Springfield," or ", IL" has an empty side and matches nothing; it does not fall
            // back to a bare-city search.
            if (city.Length == 0 || state.Length == 0)
            {
                return [];
            }

            return DistinctPlaces(_rows.Where(r =>
                string.Equals(r.City, city, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.State, state, StringComparison.OrdinalIgnoreCase)));
        }

        // Bare city name: whole query, exact and case-insensitive.
        return DistinctPlaces(_rows.Where(r =>
            string.Equals(r.City, query, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Distinct by city+state (the gazetteer holds several zips per city), ordered
    /// alphabetically by state then city with ordinal ignore-case comparison for a
    /// deterministic, culture-independent candidate list.
    /// </summary>
    private static List<UsPlaceRow> DistinctPlaces(IEnumerable<UsPlaceRow> rows) =>
        rows.GroupBy(r => (City: r.City.ToUpperInvariant(), State: r.State.ToUpperInvariant()))
            .Select(g => g.First())
            .OrderBy(r => r.State, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.City, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Within a city/state group the first row is kept, so the city's casing comes from that row.
    /// The state is upper-cased, so "ca" displays as "CA".
    /// </summary>
    private ResolvedLocation ToLocation(UsPlaceRow row, bool wasAmbiguous) =>
        new(
            DisplayName: row.City + ", " + row.State.ToUpperInvariant(),
            Latitude: row.Latitude,
            Longitude: row.Longitude,
            DatasetAttribution: _attribution,
            WasAmbiguous: wasAmbiguous);

    /// <summary>
    /// Parses "zip,city,state,latitude,longitude" (gazetteer header: zip,city,state,latitude,longitude).
    /// Blank and '#'-prefixed lines return null without parsing.
    /// </summary>
    private static UsPlaceRow? ParseRow(string line)
    {
        // Only a '#' in the very first column marks a comment, because the test runs before any
        // trimming.
        if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
        {
            return null;
        }

        // At least five comma-separated fields; any further fields are ignored.
        string[] fields = line.Split(',');
        // Fields are split on every comma with no quote handling, so no field can itself contain a
        // comma.
        if (fields.Length < 5)
        {
            return null;
        }

        string zip = fields[0].Trim();
        string city = fields[1].Trim();
        string state = fields[2].Trim();
        // The ZIP stays a string, so leading zeros such as "02134" are preserved. It must be
        // exactly five ASCII digits.
        if (zip.Length != 5 || !zip.All(char.IsAsciiDigit) || city.Length == 0 || state.Length == 0)
        {
            return null;
        }

        // Invariant culture fixes '.' as the decimal separator. NumberStyles.Float also accepts a
        // sign and an exponent.
        if (!double.TryParse(fields[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) ||
            !double.TryParse(fields[4].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
        {
            return null;
        }

        return new UsPlaceRow(zip, city, state, latitude, longitude);
    }
}
