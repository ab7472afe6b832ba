namespace Signage.Cloud.Google;

// The exhaustive set of hosts this provider is allowed to talk to. The list is small and
// explicit on purpose: there is no "any *.google.com" wildcard, so a page-scraped URL cannot
// trick the provider into trusting an arbitrary host.
public static class GoogleDriveHosts
{
    // Exact-match hosts.
    private static readonly string[] ExactHosts =
    [
        // The visible share page: https://drive.google.com/drive/folders/<folderId>.
        "drive.google.com",

        // Where a legacy link for the same folder can still resolve.
        "docs.google.com",

        // File downloads.
        "drive.usercontent.google.com",

        // Backend API host.
        "clients6.google.com",

        // The listing endpoint.
        "www.googleapis.com",
    ];

    // Host suffixes for the rest of the fleet.
    private static readonly string[] HostSuffixes =
    [
        // *.googleusercontent.com — the content fleet file payloads are served from.
        ".googleusercontent.com",

        // *.clients6.google.com — backend API hosts.
        ".clients6.google.com",
    ];

    public static bool IsAllowed(Uri uri)
    {
        // A relative URI has no host to check, so it is refused.
        if (uri is null || !uri.IsAbsoluteUri)
        {
            return false;
        }

        // Plain `http://` is never a shape any of these endpoints use, so it is refused
        // before the host is even looked at.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            return false;
        }

        foreach (string allowed in ExactHosts)
        {
            // Hosts compare case-insensitively, so "Drive.Google.com" matches "drive.google.com".
            if (string.Equals(uri.Host, allowed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        foreach (string suffix in HostSuffixes)
        {
            // Each suffix starts with a dot. So "x.googleusercontent.com" passes, while
            // "notgoogleusercontent.com" and the bare "googleusercontent.com" do not.
            if (uri.Host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // True for the two hosts a resolved share URI can point at — the only ones the folder
    // page scraper agrees to read from. `drive.google.com` is the canonical folder path;
    // `docs.google.com` is where a legacy link for the same folder can still resolve.
    // Everything else, including the content and API fleets this provider is otherwise
    // allowed to reach, is refused as a page it *reads*.
    public static bool IsFolderPageHost(Uri uri) =>
        uri is not null
        && IsAllowed(uri)
        && (string.Equals(uri.Host, "drive.google.com", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, "docs.google.com", StringComparison.OrdinalIgnoreCase));

    // True only for Google's own sign-in host.
    public static bool IsSignInHost(Uri uri) =>
        uri is not null && string.Equals(uri.Host, "accounts.google.com", StringComparison.OrdinalIgnoreCase);
}
