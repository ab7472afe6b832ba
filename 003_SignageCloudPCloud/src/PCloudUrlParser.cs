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
        string.Equals(uri.Host, "api.pcloud.com", StringComparison.OrdinalIgnoreCase)
        || string.Equals(uri.Host, "eapi.pcloud.com", StringComparison.OrdinalIgnoreCase);
}
