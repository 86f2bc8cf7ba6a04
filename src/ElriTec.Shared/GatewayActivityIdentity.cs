/*
 * Derives a repeatable Guid from an event ID and a status, so the same pair always yields the same
 * identifier.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElriTec.Shared;

public static class GatewayActivityIdentity
{
    public static Guid For(string eventId, string status)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);
        ArgumentException.ThrowIfNullOrWhiteSpace(status);

        // The status is lowercased but the event ID keeps its case, so "Sent" and "sent" give the
        // same Guid.
        var key = eventId.Trim() + "\n" + status.Trim().ToLowerInvariant();
        // The first 16 of the 32 SHA-256 bytes become the Guid.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16);
        return new Guid(bytes.ToArray());
    }
}
