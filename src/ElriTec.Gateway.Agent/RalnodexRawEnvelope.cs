/*
 * Immutable record holding one received message as an envelope: identifiers, sender and routing
 * fields, the raw HL7 text, receipt time, optional archive location and a payload hash.
 */
namespace ElriTec.Gateway.Agent;

public sealed record RalnodexRawEnvelope(
    string MessageId,
    string CorrelationId,
    string TenantId,
    string HospitalId,
    string SendingApplication,
    string SendingFacility,
    string TriggerEvent,
    string PatientId,
    string MessageType,
    string MsgType,
    string RawHL7,
    DateTimeOffset ReceivedAt,
    string? ArchiveUri,
    string? ArchiveContainer,
    string? ArchiveBlobName,
    string ArchiveContentHash);
