/*
 * Immutable records describe one received healthcare message: its header fields, connection and
 * listener details, optional file details and, for X12 traffic, the interchange envelope with its
 * functional groups.
 */
namespace ElriTec.Shared;

using System.Collections.Generic;

/// <summary>
/// The nine header strings are required, while transport, file and X12 details default to null, so
/// each caller fills in only what its channel supplies.
/// </summary>
public sealed record HealthcareEventMetadata(
    string SendingApplication,
    string SendingFacility,
    string ReceivingApplication,
    string ReceivingFacility,
    string MessageType,
    string MessageControlId,
    string ProcessingId,
    string Version,
    string RemoteEndpoint,
    string? SenderIp = null,
    int? SenderPort = null,
    string? ListenerName = null,
    string? ListenerBindIp = null,
    int? ListenerPort = null,
    string? PayloadEncoding = null,
    string? FileName = null,
    long? FileSizeBytes = null,
    X12InterchangeContext? X12 = null);

/// <summary>
/// Record equality compares FunctionalGroups by list reference, not by the groups it contains.
/// </summary>
public sealed record X12InterchangeContext(
    string AuthorizationInformationQualifier,
    string SecurityInformationQualifier,
    string SenderIdQualifier,
    string SenderId,
    string ReceiverIdQualifier,
    string ReceiverId,
    string InterchangeDate,
    string InterchangeTime,
    string RepetitionSeparator,
    string ControlVersion,
    string ControlNumber,
    string AcknowledgmentRequested,
    string UsageIndicator,
    string ComponentElementSeparator,
    IReadOnlyList<X12FunctionalGroupContext> FunctionalGroups);
