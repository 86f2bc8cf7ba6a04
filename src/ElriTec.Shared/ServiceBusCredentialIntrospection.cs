/*
 * Summarizes a Service Bus connection string as its namespace host, its access policy name and a
 * short hash fingerprint, none of which holds the key text.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElriTec.Shared;

public sealed record ServiceBusCredentialSummary(
    string NamespaceHost,
    string SharedAccessKeyName,
    string Fingerprint);

public static class ServiceBusCredentialIntrospection
{
    public static ServiceBusCredentialSummary FromConnectionString(string connectionString)
    {
        var parts = Parse(connectionString);
        var endpoint = parts.TryGetValue("Endpoint", out var value) ? value : string.Empty;
        var keyName = parts.TryGetValue("SharedAccessKeyName", out var policyName) ? policyName : string.Empty;
        return new ServiceBusCredentialSummary(
            TryParseNamespaceHost(endpoint),
            string.IsNullOrWhiteSpace(keyName) ? "unknown-policy" : keyName,
            Fingerprint(connectionString));
    }

    private static Dictionary<string, string> Parse(string connectionString)
    {
        // Splitting each segment at its first '=' keeps values that themselves contain '=' whole.
        // Segments without '=' or with a blank name are dropped, and a name repeated in any casing
        // makes ToDictionary throw.
        return connectionString
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Split('=', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]))
            .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);
    }

    private static string TryParseNamespaceHost(string endpoint)
    {
        // Empty when the endpoint is missing or is not an absolute URI.
        return Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
    }

    private static string Fingerprint(string value)
    {
        // Hashes the whole trimmed string and keeps the first 12 hex characters, which are six
        // bytes of SHA-256, lowercased.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim()));
        return Convert.ToHexString(bytes)[..12].ToLowerInvariant();
    }
}
