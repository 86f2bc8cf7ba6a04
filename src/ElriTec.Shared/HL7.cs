/*
 * Parses the MSH header of an HL7 v2 payload into a record of selected fields, masks sensitive
 * text in strings by running regex replacements in a fixed order, and decides whether a remote IP
 * address falls within an allowlist of exact addresses and CIDR ranges. IsAllowed treats an empty
 * list as allowing every sender, while TryValidateRanges checks the same entries ahead of time and
 * also rejects unspecified bind addresses. All address comparisons go through Normalize, so an
 * IPv4 sender compares equal whether it arrives as plain IPv4 or IPv4-mapped IPv6.
 */
using System.Text.RegularExpressions;

namespace ElriTec.Shared;

public sealed record MshSegment(
    string Raw,
    string? SendingApplication,
    string? SendingFacility,
    string? ReceivingApplication,
    string? ReceivingFacility,
    string? MessageType,
    string? MessageControlId,
    string? ProcessingId,
    string? Version)
{
    /// <summary>
    /// CRLF and LF are both folded into CR, the HL7 segment separator, before splitting, so
    /// payloads with any of these line endings work. Empty segments are dropped and the first
    /// segment starting with MSH is used.
    /// </summary>
    public static MshSegment Parse(string payload)
    {
        var segment = payload
            .Replace("\r\n", "\r")
            .Replace('\n', '\r')
            .Split('\r', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(segment => segment.StartsWith("MSH", StringComparison.Ordinal));

        if (string.IsNullOrWhiteSpace(segment))
        {
            throw new InvalidDataException("HL7 payload does not contain an MSH segment.");
        }

        // Because MSH-1 is the separator itself, splitting on '|' puts MSH-2 at index 1, so index
        // n holds field MSH-(n+1). For example, index 2 is MSH-3 and index 11 is MSH-12.
        var fields = segment.Split('|');
        return new MshSegment(
            segment,
            Field(fields, 2),
            Field(fields, 3),
            Field(fields, 4),
            Field(fields, 5),
            Field(fields, 8),
            Field(fields, 9),
            Field(fields, 10),
            Field(fields, 11));
    }

    /// <summary>
    /// Absent or whitespace-only fields become null. For example, a segment split into 9 parts
    /// yields null for indices 9 through 11.
    /// </summary>
    private static string? Field(string[] fields, int index)
        => fields.Length > index && !string.IsNullOrWhiteSpace(fields[index]) ? fields[index] : null;
}

public static partial class PhiRedactor
{
    public const string Redacted = "[REDACTED]";

    /// <summary>
    /// Each match runs from the segment ID through the end of its line, so the whole segment, ID
    /// included, is replaced by the marker.
    /// </summary>
    [GeneratedRegex(@"\b(PID|NK1|PV1|OBX|AL1|DG1|IN1)\|[^\r\n]*")]
    private static partial Regex Hl7SensitiveSegmentRegex();

    [GeneratedRegex("[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}", RegexOptions.IgnoreCase)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\b\d{3}-\d{2}-\d{4}\b")]
    private static partial Regex SsnRegex();

    /// <summary>
    /// Group 1 keeps the key name, and group 2 is the value up to the next semicolon or whitespace.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(api[-_ ]?key|sharedaccesskey|password|secret)\s*[:=]\s*([^;\s]+)")]
    private static partial Regex SecretLikeRegex();

    public static string Redact(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var redacted = value;
        redacted = Hl7SensitiveSegmentRegex().Replace(redacted, Redacted);
        redacted = EmailRegex().Replace(redacted, Redacted);
        redacted = SsnRegex().Replace(redacted, Redacted);
        // Only group 1 is kept, so the separator is dropped as well. For example, "password=abc;x"
        // becomes "password[REDACTED];x".
        redacted = SecretLikeRegex().Replace(redacted, match => match.Groups[1].Value + Redacted);
        return redacted;
    }
}

public static class IpAllowlistPolicy
{
    /// <summary>
    /// Blank entries are discarded and the rest are trimmed. An empty resulting list allows any
    /// address, including null.
    /// </summary>
    public static bool IsAllowed(System.Net.IPAddress? remoteAddress, IEnumerable<string> allowedRanges)
    {
        var ranges = allowedRanges
            .Where(range => !string.IsNullOrWhiteSpace(range))
            .Select(range => range.Trim())
            .ToArray();

        return ranges.Length == 0 || ranges.Any(range => Matches(remoteAddress, range));
    }

    private static bool Matches(System.Net.IPAddress? remoteAddress, string range)
    {
        // "*" is checked before the null test, so it matches even an unknown address.
        if (string.Equals(range, "*", StringComparison.Ordinal))
        {
            return true;
        }

        // An unknown remote address matches no address or network.
        if (remoteAddress is null)
        {
            return false;
        }

        // An entry without '/' is an exact address. An unparsable entry matches nothing instead of
        // throwing.
        if (!range.Contains('/', StringComparison.Ordinal))
        {
            return System.Net.IPAddress.TryParse(range, out var exact) && AddressesEqual(remoteAddress, exact);
        }

        var parts = range.Split('/', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out var network) || !int.TryParse(parts[1], out var prefixLength))
        {
            return false;
        }

        return IsInCidr(remoteAddress, network, prefixLength);
    }

    /// <summary>
    /// The null-forgiving operator relies on Matches having already returned false for a null
    /// address.
    /// </summary>
    private static bool AddressesEqual(System.Net.IPAddress? left, System.Net.IPAddress right)
        => Normalize(left!).SequenceEqual(Normalize(right));

    private static bool IsInCidr(System.Net.IPAddress? remoteAddress, System.Net.IPAddress networkAddress, int prefixLength)
    {
        var remote = Normalize(remoteAddress!);
        var network = Normalize(networkAddress);
        // The maximum prefix is 32 for IPv4 and 128 for IPv6. A family mismatch after
        // normalization never matches.
        var maxPrefix = network.Length * 8;
        if (remote.Length != network.Length || prefixLength < 0 || prefixLength > maxPrefix)
        {
            return false;
        }

        var fullBytes = prefixLength / 8;
        var remainingBits = prefixLength % 8;

        for (var i = 0; i < fullBytes; i++)
        {
            if (remote[i] != network[i])
            {
                return false;
            }
        }

        if (remainingBits == 0)
        {
            return true;
        }

        var mask = (byte)(0xFF << (8 - remainingBits));
        return (remote[fullBytes] & mask) == (network[fullBytes] & mask);
    }

    /// <summary>
    /// IPv4-mapped addresses and plain IPv4 both yield 4 bytes, and other IPv6 addresses yield 16
    /// bytes.
    /// </summary>
    private static byte[] Normalize(System.Net.IPAddress address)
        => address.IsIPv4MappedToIPv6
            ? address.MapToIPv4().GetAddressBytes()
            : address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? address.GetAddressBytes()
                : address.MapToIPv4().GetAddressBytes();

    public static bool TryValidateRanges(IEnumerable<string> allowedRanges, out string? error)
    {
        foreach (var range in allowedRanges)
        {
            var value = range.Trim();
            if (value.Length == 0 || string.Equals(value, "*", StringComparison.Ordinal))
            {
                continue;
            }

            if (value.Contains('/', StringComparison.Ordinal))
            {
                var parts = value.Split('/', 2, StringSplitOptions.TrimEntries);
                if (parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out var network) || !int.TryParse(parts[1], out var prefixLength) || prefixLength < 0 || prefixLength > Normalize(network).Length * 8)
                {
                    error = $"'{value}' is not a valid IP address or CIDR range.";
                    return false;
                }
            }
            else
            {
                if (!System.Net.IPAddress.TryParse(value, out var address))
                {
                    error = $"'{value}' is not a valid IP address or CIDR range.";
                    return false;
                }

                if (System.Net.IPAddress.Any.Equals(address) || System.Net.IPAddress.IPv6Any.Equals(address))
                {
                    error = $"'{value}' is a listener bind address, not a sender address. Enter the EHR sender IP or CIDR range.";
                    return false;
                }
            }
        }

        error = null;
        return true;
    }
}
