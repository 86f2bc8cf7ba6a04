/*
 * Immutable event record that ties a string payload to its tenant, hospital and gateway, with an
 * archive URI that defaults to null.
 */
namespace ElriTec.Shared;

public sealed record HealthcareEvent(
    string EventId,
    string TenantId,
    string HospitalId,
    string GatewayId,
    string SourceType,
    string EventType,
    string Payload,
    HealthcareEventMetadata Metadata,
    DateTimeOffset Timestamp,
    Uri? BlobArchiveUri = null);
