/*
 * Archives a healthcare event to an Azure Blob Storage container as camelCase JSON and returns the
 * blob's URI, or null when archiving is off or the upload fails. The blob path joins the
 * configured prefix with sanitized tenant, hospital, facility and message-type segments. The
 * event's identifying fields are also copied into blob metadata, percent-encoded where needed.
 * Archiving is off when no container URL is set, and then no client is created.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElriTec.Shared;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

public sealed class BlobArchiveClient(IOptions<GatewayOptions> options, ILogger<BlobArchiveClient> logger)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly Regex UnsafeBlobNameChars = new("[^A-Za-z0-9._=-]+", RegexOptions.Compiled);

    public bool IsEnabled => !string.IsNullOrWhiteSpace(options.Value.BlobArchiveContainerUrl);

    public async Task<Uri?> TryArchiveAsync(HealthcareEvent healthcareEvent, CancellationToken cancellationToken)
    {
        if (!IsEnabled)
        {
            return null;
        }

        // The client gets only the URL and no credential, so any authorization the upload needs
        // must be carried in the URL itself.
        var containerClient = new BlobContainerClient(new Uri(options.Value.BlobArchiveContainerUrl!));
        var blobName = BuildBlobName(healthcareEvent, options.Value.BlobArchivePath);
        var blob = containerClient.GetBlobClient(blobName);

        try
        {
            await blob.UploadAsync(
                BinaryData.FromString(JsonSerializer.Serialize(healthcareEvent, JsonOptions)),
                new BlobUploadOptions
                {
                    Metadata = BuildMetadata(healthcareEvent)
                },
                cancellationToken);

            return blob.Uri;
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 409)
        {
            // A 409 means a blob of this name already exists, and a retried event builds the same
            // name from the same fields, so the existing URI counts as success.
            logger.LogInformation("Blob archive already exists for event {EventId}; continuing retry idempotently", healthcareEvent.EventId);
            return blob.Uri;
        }
        catch (Azure.RequestFailedException ex)
        {
            logger.LogWarning(
                ex,
                "Blob upload failed for event {EventId}. Service Bus/cloud delivery may continue when Blob is optional; Blob-only delivery will remain queued for retry. " +
                "Verify the SAS has create/write permissions and targets the configured container.",
                healthcareEvent.EventId);
            // Other storage failures are logged and reported as null; exceptions that are not
            // RequestFailedException, such as cancellation, still reach the caller.
            return null;
        }
    }

    private static string BuildBlobName(HealthcareEvent healthcareEvent, string configuredPath)
    {
        // The name holds only the UTC time of day, so uniqueness within a folder rests on the
        // control id and event id that follow it.
        var timestamp = healthcareEvent.Timestamp.ToUniversalTime();
        var facility = healthcareEvent.Metadata.SendingFacility ?? "unknown-sending-facility";
        var messageType = healthcareEvent.Metadata.MessageType ?? healthcareEvent.EventType;
        // The prefix is normalized but not sanitized: " \archive\hl7\ " becomes "archive/hl7",
        // which adds two path levels, and a blank prefix is dropped by the filter below.
        var prefix = configuredPath.Trim().Replace('\\', '/').Trim('/');
        var messageControlId = SafeSegment(healthcareEvent.Metadata.MessageControlId ?? "unknown-control-id");
        var eventId = SafeSegment(healthcareEvent.EventId);
        var safeFacility = SafeSegment(facility);
        var safeMessageType = SafeSegment(messageType);

        // For 14:03:07.250 UTC, control id "MSG 001" and event id "e1", the last segment is
        // "140307250-MSG-001-e1.json".
        var segments = new[]
        {
            prefix,
            SafeSegment(healthcareEvent.TenantId),
            SafeSegment(healthcareEvent.HospitalId),
            safeFacility,
            safeMessageType,
            $"{timestamp:HHmmssfff}-{messageControlId}-{eventId}.json"
        }.Where(segment => !string.IsNullOrWhiteSpace(segment));

        return string.Join('/', segments);
    }

    private static Dictionary<string, string> BuildMetadata(HealthcareEvent healthcareEvent)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["eventId"] = healthcareEvent.EventId,
            ["tenantId"] = healthcareEvent.TenantId,
            ["hospitalId"] = healthcareEvent.HospitalId,
            ["gatewayId"] = healthcareEvent.GatewayId,
            ["messageType"] = healthcareEvent.Metadata.MessageType ?? string.Empty,
            ["messageControlId"] = healthcareEvent.Metadata.MessageControlId ?? string.Empty,
            ["sendingApplication"] = healthcareEvent.Metadata.SendingApplication ?? string.Empty,
            ["sendingFacility"] = healthcareEvent.Metadata.SendingFacility ?? string.Empty,
            ["sourceType"] = healthcareEvent.SourceType,
            ["eventType"] = healthcareEvent.EventType,
            ["payloadEncoding"] = healthcareEvent.Metadata.PayloadEncoding ?? string.Empty,
            ["fileName"] = healthcareEvent.Metadata.FileName ?? string.Empty,
            ["fileSizeBytes"] = healthcareEvent.Metadata.FileSizeBytes?.ToString() ?? string.Empty
        };
        // Metadata travels in HTTP headers, which carry ASCII only, so a value holding any other
        // character (such as an accented facility name) is stored percent-encoded as UTF-8.
        foreach (var key in metadata.Keys.ToArray())
        {
            if (metadata[key].Any(character => character > '\u007F'))
            {
                // For example, "Hôpital" is stored as "H%C3%B4pital"; spaces and reserved
                // characters in that value are escaped too, while pure-ASCII values are left as
                // they are.
                metadata[key] = Uri.EscapeDataString(metadata[key]);
            }
        }

        return metadata;
    }

    private static string SafeSegment(string value)
    {
        // "St. Mary's #2" becomes "St.-Mary-s-2", while "###" becomes "-", trims to empty and
        // yields "unknown", so a segment is never blank.
        var safe = UnsafeBlobNameChars.Replace(value.Trim(), "-").Trim('-');
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }
}
