using Signage.Core;
using Signage.Core.Licensing;

namespace Signage.Player;

/// <summary>The pure text behind the maintenance status and the renewal actions: button labels,
/// the where-to-buy line and the maintenance status line.</summary>
public static class MaintenanceCopy
{
    /// <summary>The renewal action labels.</summary>
    public const string CopyRenewalButtonLabel = "Copy renewal request";
    public const string BuyPageButtonLabel = "Open buy page";
    public const string RenewalEmailButtonLabel = "Open renewal email draft";

    /// <summary>A URL for display: no scheme and no trailing slash
    /// (`https://shop.example/` -> `shop.example`).</summary>
    public static string DisplayUrl(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        string result = url.Trim();
        // Only the first matching scheme is removed, in any letter case; other schemes stay as
        // given.
        foreach (string scheme in new[] { "https://", "http://" })
            if (result.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                result = result[scheme.Length..];
                break;
            }

        return result.TrimEnd('/');
    }

    /// <summary>"To buy a license or a year of maintenance, go to {buy-url} on any computer or phone."</summary>
    public static string WhereToBuy(string buyUrl) =>
        "To buy a license or a year of maintenance, go to " + DisplayUrl(buyUrl) + " on any computer or phone.";

    /// <summary>The maintenance status line. <paramref name="buyUrl"/> is where to buy
    /// another year. Empty when there is nothing to say.</summary>
    public static string StatusLine(MaintenanceState state, string buyUrl)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(buyUrl);
        switch (state.Status)
        {
            // Each case needs ThroughUtc; a status without a date falls through to the empty
            // string.
            case MaintenanceStatus.Active when state.ThroughUtc is { } through:
                return $"Maintenance and updates through {FormatDate(through)}";
            case MaintenanceStatus.EndingSoon when state.ThroughUtc is { } through:
                // Singular only for exactly 1; any other count, 0 included, reads "N days".
                string days = state.DaysRemaining == 1 ? "1 day" : state.DaysRemaining.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " days";
                return $"Maintenance ends in {days} ({FormatDate(through)}): buy another year at {DisplayUrl(buyUrl)}";
            case MaintenanceStatus.Lapsed when state.ThroughUtc is { } through:
                return $"Not under maintenance since {FormatDate(through)}. The player keeps working; updates and support resume when you buy maintenance.";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Invariant culture and UTC, so the month name is English and the day matches the stored UTC
    /// date on every machine.
    /// </summary>
    private static string FormatDate(DateTimeOffset value) => value.UtcDateTime.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
