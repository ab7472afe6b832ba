namespace Signage.Cloud.PCloud;

/// <summary>
/// The hosts this provider is willing to contact. Requests are checked against this
/// allow-list, so a pCloud answer cannot steer the client anywhere else. An untrusted pCloud
/// link is the input an attacker controls, so this allow-list stands between that input and an
/// arbitrary fetch from the player's network position.
/// </summary>
public static class PCloudHosts
{
    /// <summary>pCloud's United States public-link API host.</summary>
    public const string UnitedStatesApiHost = "api.pcloud.com";

    /// <summary>pCloud's Europe public-link API host.</summary>
    public const string EuropeApiHost = "eapi.pcloud.com";

    private static readonly string[] ExactHosts =
    {
        UnitedStatesApiHost,
        EuropeApiHost,
        "pcloud.com",
        "pcloud.link"
    };

    /// <summary>
    /// Suffixes start with a dot, so a host like "evilpcloud.com" does not match while any real
    /// subdomain does.
    /// </summary>
    private static readonly string[] HostSuffixes =
    {
        ".pcloud.com",
        ".pcloud.link"
    };

    /// <summary>
    /// The non-API hosts a user is likely to paste: pCloud's web app and its own short-link
    /// domain.
    /// </summary>
    private static readonly string[] LinkPageHosts =
    {
        "u.pcloud.link",
        "e.pcloud.link",
        "my.pcloud.com",
        "c.pcloud.com",
        "pcloud.link"
    };

    /// <summary>The API host name for a region.</summary>
    public static string ApiHostFor(PCloudRegion region) =>
        region == PCloudRegion.Europe ? EuropeApiHost : UnitedStatesApiHost;

    /// <summary><c>true</c> when <paramref name="uri"/> is an HTTPS host this provider is allowed to contact.</summary>
    public static bool IsAllowed(Uri? uri)
    {
        // Relative URIs have no host to check, so they are refused before the scheme test.
        if (uri is null || !uri.IsAbsoluteUri)
        {
            return false;
        }

        // Plain HTTP is refused outright: a playlist and the bytes it names would otherwise
        // travel in the clear, and a network hop could substitute a different file.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var host in ExactHosts)
        {
            if (string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        foreach (var suffix in HostSuffixes)
        {
            // Exact hosts are tried first; the suffix test then admits every subdomain, including
            // ones not listed here.
            if (uri.Host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A content host named by a pCloud API answer. These are the only hosts whose reply is
    /// trusted for file bytes, so they are held to a stricter bar than API hosts: a pCloud
    /// content server lives under <c>pcloud.com</c>, and anything else is refused even though it
    /// passed the general allow-list.
    /// </summary>
    public static bool IsContentHostAllowed(Uri? uri) =>
        IsAllowed(uri) && (uri!.Host.EndsWith(".pcloud.com", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(uri.Host, "pcloud.com", StringComparison.OrdinalIgnoreCase));

    /// <summary><c>true</c> when <paramref name="uri"/> is a pCloud web or short-link host a user may paste.</summary>
    public static bool IsLinkPageHost(Uri? uri)
    {
        // Passing IsAllowed guarantees a non-null URI, which is why the host reads below can use
        // the null-forgiving operator.
        if (!IsAllowed(uri))
        {
            return false;
        }

        foreach (var host in LinkPageHosts)
        {
            if (string.Equals(uri!.Host, host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Any other short-link subdomain is accepted as well. Web-app hosts under pcloud.com pass
        // only when they appear in the list.
        return uri!.Host.EndsWith(".pcloud.link", StringComparison.OrdinalIgnoreCase);
    }
}
