namespace Signage.Cloud.PCloud;


/// <summary>Regional pCloud API endpoint.</summary>
public enum PCloudRegion
{
    /// <summary>
    /// UnitedStates is 0, so default(PCloudRegion) is UnitedStates.
    /// </summary>
    UnitedStates = 0,
    Europe = 1,
}

/// <summary>
/// A pCloud share link reduced to its share <c>code</c> and the regional endpoint to try first.
/// </summary>
public sealed record PCloudLinkLocator(string Code, PCloudRegion PreferredRegion);

/// <summary>
/// Reads a pasted pCloud shared-folder link (<c>https://u.pcloud.link/publink/show?code=...</c>) into a
/// <see cref="PCloudLinkLocator"/>, and tells a direct-file link apart from it. Never throws.
/// </summary>
public static class PCloudUrlParser
{
    /// <summary>The EU short-link host; links on it are served by the Europe API first.</summary>
    private const string EuropeLinkHost = "e.pcloud.link";

    /// <summary>
    /// <c>true</c> when <paramref name="rawUrl"/> names one file directly: a pCloud Public Folder
    /// direct link (filedn.com / filedn.eu) or a content-server URL ending in a file name.
    /// </summary>
    public static bool IsDirectFileLink(string? rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl) || !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            return false;
        if (IsHostOrSubdomain(uri.Host, "filedn.com") || IsHostOrSubdomain(uri.Host, "filedn.eu"))
            return true;
        // Shared-folder pages and the API hosts are never file links, whatever their path.
        if (PCloudHosts.IsLinkPageHost(uri)
            || string.Equals(uri.Host, PCloudHosts.UnitedStatesApiHost, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, PCloudHosts.EuropeApiHost, StringComparison.OrdinalIgnoreCase))
            return false;
        return PCloudHosts.IsContentHostAllowed(uri) && Path.HasExtension(uri.AbsolutePath);
    }

    /// <summary>
    /// Parses a shared-folder link on a pCloud link-page host, taking the share <c>code</c> from the
    /// query or a <c>#...code=</c> fragment. Null when the URL, host or code does not qualify.
    /// </summary>
    public static PCloudLinkLocator? TryParse(string? rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl)
            || !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri)
            || !PCloudHosts.IsLinkPageHost(uri))
            return null;
        var code = CodeFrom(uri.Query) ?? CodeFrom(uri.Fragment);
        if (string.IsNullOrWhiteSpace(code))
            return null;
        var region = string.Equals(uri.Host, EuropeLinkHost, StringComparison.OrdinalIgnoreCase)
            ? PCloudRegion.Europe
            : PCloudRegion.UnitedStates;
        return new PCloudLinkLocator(code, region);
    }

    /// <summary>The first <c>code=</c> value in a query or fragment, decoded; null when absent.</summary>
    private static string? CodeFrom(string part)
    {
        // A fragment may carry its own path before the query ("#/show?code=..."), so reading starts after its '?'.
        var body = part.TrimStart('?', '#');
        body = body[(body.IndexOf('?') + 1)..];
        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0 && string.Equals(pair[..eq], "code", StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return null;
    }

    private static bool IsHostOrSubdomain(string host, string domain) =>
        string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Strips secrets and identifiers from URLs before they reach logs or messages.</summary>
public static class UrlRedaction
{
    public const string RedactedPath = "/(redacted)";

    public static string Redact(Uri uri)
    {
        // Never throws. A null or relative URI yields a placeholder.
        if (uri is null || !uri.IsAbsoluteUri)
            return "(unparsable url)";
        // The code rides in the query and is the whole credential, so the query is always dropped;
        // only the API host keeps its path.
        var path = IsApiHost(uri) ? uri.AbsolutePath : RedactedPath;
        return uri.Scheme + "://" + uri.Host + path;
    }

    public static string Redact(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Redact(uri) : "(unparsable url)";

    private static bool IsApiHost(Uri uri) =>
        string.Equals(uri.Host, PCloudHosts.UnitedStatesApiHost, StringComparison.OrdinalIgnoreCase)
        || string.Equals(uri.Host, PCloudHosts.EuropeApiHost, StringComparison.OrdinalIgnoreCase);
}
