namespace DalveDex.Licensing;

/// <summary>Where the licence server is, and the keys a licence must be signed with.</summary>
public static class LicensingConfiguration
{
    /// <summary>The licence server: $BRIDADEX_LICENSE_SERVER, or null when none is configured.</summary>
    public static Uri? Server()
    {
        var configured = Environment.GetEnvironmentVariable("BRIDADEX_LICENSE_SERVER");
        if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return null;
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    /// <summary>
    /// The public keys (key id → PEM) a token's signature is checked against. This build ships none,
    /// so no token validates.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PublicKeys() => new Dictionary<string, string>();
}
