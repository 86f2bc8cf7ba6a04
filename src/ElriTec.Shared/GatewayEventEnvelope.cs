/*
 * Declares two immutable positional records: a gateway status snapshot with outbox backlog,
 * listener health and optional facilities, and a per-event activity entry keyed by tenant,
 * hospital and gateway.
 */
namespace ElriTec.Shared;

/// <summary>
/// Older callers may omit the trailing arguments, which default to empty delivery fields,
/// "SingleFacility" and null facilities.
/// </summary>
public sealed record GatewayHeartbeat(
    string TenantId,
    string HospitalId,
    string GatewayId,
    string Version,
    string Status,
    int PendingOutboxCount,
    IReadOnlyList<GatewayListenerHealth> Listeners,
    DateTimeOffset Timestamp,
    string DeliveryMode = "",
    string DeliveryTarget = "",
    string DeploymentModel = "SingleFacility",
    IReadOnlyList<GatewayFacility>? Facilities = null);

/// <summary>
/// ActivityId stays null unless supplied.
/// </summary>
public sealed record GatewayEventActivity(
    string EventId,
    string TenantId,
    string HospitalId,
    string GatewayId,
    string SourceType,
    string EventType,
    HealthcareEventMetadata Metadata,
    string DeliveryMode,
    string DeliveryTarget,
    string ActivityStatus,
    bool Billable,
    DateTimeOffset Timestamp,
    Guid? ActivityId = null);
