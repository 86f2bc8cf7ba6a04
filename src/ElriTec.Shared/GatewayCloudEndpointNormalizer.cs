/*
 * Rewrites endpoints whose host is one of two known public hosts to the public gateway base URL,
 * and builds gateway request URIs from a base URL and a route. Normalize keeps the path and query
 * of a matching Uri and swaps only its scheme, host and port. NormalizeBaseUrl instead drops the
 * whole path of a matching URL. BuildGatewayEndpoint runs NormalizeBaseUrl first, then joins the
 * base path and route so that one "/gateway" segment sits between them.
 */
namespace ElriTec.Shared;

/// <summary>
/// Normalizes saved cloud URLs before gateway requests are built.
/// Existing gateway installs sometimes still contain the legacy public address.
/// </summary>
public static class GatewayCloudEndpointNormalizer
{
    public const string PublicGatewayBaseUrl = "https://www.elritec.com";

    public static Uri Normalize(Uri endpoint)
    {
        if (!ShouldNormalize(endpoint))
        {
            return endpoint;
        }

        var replacement = new Uri(PublicGatewayBaseUrl);
        // Port -1 makes UriBuilder use the scheme's default port, so an explicit port on the old
        // host is dropped.
        var builder = new UriBuilder(endpoint)
        {
            Scheme = replacement.Scheme,
            Host = replacement.Host,
            Port = -1,
        };

        return builder.Uri;
    }

    public static string NormalizeBaseUrl(string baseUrl)
    {
        // Unparseable input comes back unchanged rather than throwing; BuildGatewayEndpoint then
        // rejects it.
        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var endpoint))
        {
            return baseUrl;
        }

        if (!ShouldNormalize(endpoint))
        {
            return endpoint.ToString().TrimEnd('/');
        }

        // Any path on a matching host is discarded here.
        return PublicGatewayBaseUrl;
    }

    public static Uri BuildGatewayEndpoint(string baseUrl, string route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            throw new ArgumentException("Gateway route is required.", nameof(route));
        }

        if (!Uri.TryCreate(NormalizeBaseUrl(baseUrl).Trim().TrimEnd('/'), UriKind.Absolute, out var baseEndpoint))
        {
            throw new InvalidOperationException("Elritec Cloud URL must be a valid absolute HTTPS URL.");
        }

        var basePath = baseEndpoint.AbsolutePath.TrimEnd('/');
        if (basePath.EndsWith("/gateway", StringComparison.OrdinalIgnoreCase))
        {
            basePath = basePath[..^"/gateway".Length];
        }

        var normalizedRoute = route.Trim();
        normalizedRoute = normalizedRoute.StartsWith("/", StringComparison.Ordinal) ? normalizedRoute : "/" + normalizedRoute;
        // "/gateway/events" is kept as is, while "events" or "/events" becomes "/gateway/events".
        normalizedRoute = normalizedRoute.StartsWith("/gateway/", StringComparison.OrdinalIgnoreCase) ? normalizedRoute : "/gateway" + normalizedRoute;

        // Any query or fragment on the base URL is cleared.
        var builder = new UriBuilder(baseEndpoint)
        {
            Path = basePath + normalizedRoute,
            Query = string.Empty,
            Fragment = string.Empty,
        };

        return builder.Uri;
    }

    /// <summary>
    /// Only the host is compared, ignoring case; scheme, port and path play no part.
    /// </summary>
    public static bool ShouldNormalize(Uri endpoint)
    {
        var host = endpoint.Host;
        return host.Equals("gateway.elritec.com", StringComparison.OrdinalIgnoreCase)
            || host.Equals("www.elritec.com", StringComparison.OrdinalIgnoreCase);
    }
}
