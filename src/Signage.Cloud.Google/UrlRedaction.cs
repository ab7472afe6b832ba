namespace Signage.Cloud.Google;

/// <summary>
/// Redaction for URLs that may carry Google Drive resource-key secrets.
///
/// Diagnostic and log surfaces in this assembly — transport failures, rejection
/// exceptions, error details — format URIs through this helper rather than
/// writing raw ToString() or pieces, so resourcekey secrets never reach status
/// bars, logs, or support reports.
/// </summary>
public static class UrlRedaction
{
    /// <summary>Scheme, host, and path — the query string, fragment, and user-info are dropped.</summary>
    public static string Redact(Uri uri)
    {
        return uri is not null && uri.IsAbsoluteUri
            ? uri.Scheme + "://" + uri.Host + uri.AbsolutePath
            : "(unparsable url)";
    }

    /// <summary>
    /// Parses <paramref name="url"/> and redacts it, or returns "(unparsable url)"
    /// when it cannot be parsed.
    /// </summary>
    public static string Redact(string url)
    {
        // Null, relative or malformed text gives the placeholder.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            ? Redact(uri)
            : "(unparsable url)";
    }
}
