/*
 * Builds a RalnodexRawEnvelope from a HealthcareEvent. It picks a message id, splits the
 * caret-separated message type into a message code and a trigger event, takes the patient id from
 * the first PID segment, derives the archive container and blob name from the archive URI, and
 * hashes the payload. The correlation id is assembled from the same message id, trigger event and
 * patient id, so those values agree across the envelope.
 */
using System.Security.Cryptography;
using System.Text;
using ElriTec.Shared;

namespace ElriTec.Gateway.Agent;

public static class RalnodexRawEnvelopeFactory
{
    public static RalnodexRawEnvelope Create(HealthcareEvent healthcareEvent)
    {
        var messageId = healthcareEvent.Metadata.MessageControlId;
        // A blank MessageControlId falls back to EventId.
        messageId = string.IsNullOrWhiteSpace(messageId) ? healthcareEvent.EventId : messageId;
        var sourceMessageType = healthcareEvent.Metadata.MessageType ?? healthcareEvent.EventType;
        // Split keeps at most three parts: "ADT^A01^ADT_A01" gives ADT and A01, while a bare "ADT"
        // yields one component, so the trigger event becomes empty.
        var components = sourceMessageType.Split('^', 3, StringSplitOptions.TrimEntries);
        var ralnodexMessageType = components.ElementAtOrDefault(0) ?? sourceMessageType;
        var triggerEvent = components.ElementAtOrDefault(1) ?? string.Empty;
        // MessageType keeps the full source type while MsgType gets only its first component; the
        // content hash is the lowercase hex SHA-256 of the payload's UTF-8 bytes.
        return new RalnodexRawEnvelope(
            messageId,
            BuildCorrelationId(healthcareEvent, messageId, triggerEvent),
            healthcareEvent.TenantId,
            healthcareEvent.HospitalId,
            healthcareEvent.Metadata.SendingApplication ?? string.Empty,
            healthcareEvent.Metadata.SendingFacility ?? string.Empty,
            triggerEvent,
            ExtractPatientId(healthcareEvent.Payload),
            sourceMessageType,
            ralnodexMessageType,
            healthcareEvent.Payload,
            healthcareEvent.Timestamp,
            healthcareEvent.BlobArchiveUri?.ToString(),
            ArchiveContainer(healthcareEvent.BlobArchiveUri),
            ArchiveBlobName(healthcareEvent.BlobArchiveUri),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(healthcareEvent.Payload))).ToLowerInvariant());
    }

    private static string BuildCorrelationId(HealthcareEvent healthcareEvent, string messageId, string triggerEvent)
    {
        // The round-trip "O" format keeps fractional seconds and the offset, so receipt times
        // differing below a second still give distinct ids.
        var receivedAt = healthcareEvent.Timestamp.ToString("O");
        // Order is tenant, application, facility, trigger, message id, patient id, time; missing
        // sender fields become empty, leaving adjacent separators.
        return string.Join("|", healthcareEvent.TenantId, healthcareEvent.Metadata.SendingApplication ?? string.Empty,
            healthcareEvent.Metadata.SendingFacility ?? string.Empty, triggerEvent, messageId,
            ExtractPatientId(healthcareEvent.Payload), receivedAt);
    }

    private static string ExtractPatientId(string payload)
    {
        // CRLF and lone LF are turned into CR so segments split the same whatever line ending the
        // payload uses; blank lines are dropped.
        var pidLine = payload.Replace("\r\n", "\r", StringComparison.Ordinal).Replace("\n", "\r", StringComparison.Ordinal)
            .Split('\r', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(segment => segment.StartsWith("PID|", StringComparison.Ordinal));
        if (pidLine is null)
        {
            return string.Empty;
        }

        var fields = pidLine.Split('|');
        // fields[0] is "PID", so fields[3] is PID-3 and only its first component is kept:
        // "PID|1||12345^^^HOSP^MR" yields 12345.
        return fields.Length > 3 ? fields[3].Split('^')[0] : string.Empty;
    }

    /// <summary>
    /// Segments[0] is the root "/", so the next segment is the container: a path
    /// "/archive/a/msg.hl7" gives "archive", left percent-escaped.
    /// </summary>
    private static string? ArchiveContainer(Uri? uri) =>
        uri?.Segments.Skip(1).FirstOrDefault()?.Trim('/');

    /// <summary>
    /// Needs a segment past the container; the remaining segments keep their trailing slashes, so
    /// concatenation rebuilds "a/msg.hl7" before escapes are decoded.
    /// </summary>
    private static string? ArchiveBlobName(Uri? uri) =>
        uri is { Segments.Length: > 2 }
            ? Uri.UnescapeDataString(string.Concat(uri.Segments.Skip(2)))
            : null;
}
