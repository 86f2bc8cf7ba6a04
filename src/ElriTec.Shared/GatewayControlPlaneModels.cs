/*
 * Immutable value records for a gateway listener's settings and reported status, and for an update
 * manifest; they hold data only and carry no behavior.
 */
namespace ElriTec.Shared;

/// <summary>
/// Sender, message-type and application filters default to null when omitted, and the numeric
/// limits default to zero.
/// </summary>
public sealed record GatewayListenerHealth(
    string Name,
    string HospitalId,
    string BindIp,
    int Port,
    string Status,
    IReadOnlyList<string>? AllowedSenderIpRanges = null,
    IReadOnlyList<string>? AllowedMessageTypes = null,
    string? ExpectedSendingApplication = null,
    string? ExpectedSendingFacility = null,
    int MaxConcurrentConnections = 0,
    int IdleTimeoutSeconds = 0,
    int MaxFrameBytes = 0);

public sealed record GatewayUpdateManifest(
    string LatestVersion,
    string DownloadUri,
    string Sha256,
    bool Required,
    string ReleaseNotes,
    DateTimeOffset PublishedAt);
