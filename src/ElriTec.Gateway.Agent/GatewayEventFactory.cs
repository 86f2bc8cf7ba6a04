/*
 * Builds healthcare events from MLLP messages, SFTP files and API bodies. The three Create
 * overloads copy their listener's settings into an EventSource, and then CreateAll or CreateHl7
 * splits the content, applies the interface's type and sender rules and builds each event through
 * Build. The event id is derived from the content. Every event in a payload is built before any is
 * returned, so one bad message rejects the whole payload.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Turns inbound payloads into healthcare events and enforces each interface's rules (allowed
/// message types, expected sender). A broken rule throws InvalidDataException, which every intake
/// answers as a rejection without queueing anything.
/// </summary>
public sealed class GatewayEventFactory(IOptions<GatewayOptions> options)
{
    public HealthcareEvent Create(GatewayListenerOptions listener, string message, string remoteEndpoint)
    {
        var source = new EventSource(listener.Name, listener.HospitalId, listener.BindIp, listener.Port,
            listener.AllowedMessageTypes, listener.ExpectedSendingApplication, listener.ExpectedSendingFacility);
        // An MLLP frame carries a single HL7 message and has no file, so file name and size stay
        // null.
        return CreateHl7(source, message, remoteEndpoint, fileName: null, fileSize: null);
    }

    /// <summary>
    /// One event per HL7 message or X12 interchange in the file, or one CustomData event, as the
    /// folder's PayloadType says.
    /// </summary>
    public IReadOnlyList<HealthcareEvent> Create(SftpBulkFileListenerOptions listener, byte[] content, string remoteEndpoint, string fileName)
    {
        // Files picked up over SFTP have no local bind address or port, so those metadata fields
        // stay null.
        var source = new EventSource(listener.Name, listener.HospitalId, null, null,
            listener.AllowedMessageTypes, listener.ExpectedSendingApplication, listener.ExpectedSendingFacility);
        return CreateAll(source, listener.PayloadType, listener.CustomEventType, listener.MaxMessagesPerFile, content, remoteEndpoint, fileName);
    }

    public IReadOnlyList<HealthcareEvent> Create(ApiListenerOptions listener, byte[] content, string remoteEndpoint)
    {
        var source = new EventSource(listener.Name, listener.HospitalId, listener.BindIp, listener.Port,
            listener.AllowedMessageTypes, listener.ExpectedSendingApplication, listener.ExpectedSendingFacility);
        // API bodies have no message-count cap here; their size is bounded by MaxRequestBytes at
        // intake instead.
        return CreateAll(source, listener.PayloadType, listener.CustomEventType, int.MaxValue, content, remoteEndpoint, fileName: null);
    }

    private IReadOnlyList<HealthcareEvent> CreateAll(EventSource source, string payloadType, string customEventType, int maxMessages,
        byte[] content, string remoteEndpoint, string? fileName)
    {
        // Custom data is stored as one event holding the whole content in base64. No message-type
        // or sender rules apply, and the configured custom event type serves as both the message
        // type and the event type.
        if (SftpPayloadTypes.IsCustomData(payloadType))
        {
            var metadata = Metadata(source, remoteEndpoint, string.Empty, string.Empty, string.Empty, string.Empty, customEventType,
                string.Empty, string.Empty, string.Empty, fileName, content.Length) with { PayloadEncoding = "base64" };
            return [Build(source, SftpPayloadTypes.CustomData, customEventType, Convert.ToBase64String(content), metadata)];
        }

        // Invalid UTF-8 bytes decode to replacement characters rather than failing; a leading byte
        // order mark is removed so it cannot hide the first segment.
        var text = new UTF8Encoding(false).GetString(content).TrimStart('\uFEFF');
        // ToArray builds every event right away, so the first invalid message throws before
        // anything is returned.
        var events = SftpPayloadTypes.IsX12(payloadType)
            ? X12InterchangeSplitter.Split(text).Select(interchange => CreateX12(source, interchange, remoteEndpoint, fileName, content.Length)).ToArray()
            : Hl7MessageBatchSplitter.Split(text).Select(message => CreateHl7(source, message, remoteEndpoint, fileName, content.Length)).ToArray();
        // The count is checked after building; for example a file of 3 messages with
        // MaxMessagesPerFile 2 is rejected as a whole.
        if (events.Length > maxMessages)
        {
            throw new InvalidDataException($"Payload holds {events.Length} messages, more than the {maxMessages} allowed for '{source.Name}'.");
        }

        return events;
    }

    private HealthcareEvent CreateHl7(EventSource source, string message, string remoteEndpoint, string? fileName, long? fileSize)
    {
        var msh = MshSegment.Parse(message);
        var messageType = msh.MessageType ?? throw new InvalidDataException("HL7 message has no MSH-9 message type.");
        // MSH-9 "ADT^A01^ADT_A01" is allowed by the type "ADT".
        var eventType = messageType.Split('^')[0];
        // An empty allowed list permits every type; otherwise only the first MSH-9 component is
        // compared, ignoring case.
        if (source.AllowedMessageTypes.Count > 0 && !source.AllowedMessageTypes.Contains(eventType, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"HL7 message type '{messageType}' is not allowed on interface '{source.Name}'.");
        }

        RequireExpected("MSH-3 sending application", source.ExpectedSendingApplication, msh.SendingApplication, source.Name);
        RequireExpected("MSH-4 sending facility", source.ExpectedSendingFacility, msh.SendingFacility, source.Name);
        var metadata = Metadata(source, remoteEndpoint, msh.SendingApplication, msh.SendingFacility, msh.ReceivingApplication,
            msh.ReceivingFacility, messageType, msh.MessageControlId, msh.ProcessingId, msh.Version, fileName, fileSize);
        return Build(source, SftpPayloadTypes.Hl7Batch, eventType, message, metadata);
    }

    /// <summary>
    /// Every ST-01 transaction set must be allowed; the expected sender and facility are checked
    /// against ISA-06 and ISA-08, as the configurator labels them.
    /// </summary>
    private HealthcareEvent CreateX12(EventSource source, X12Interchange interchange, string remoteEndpoint, string? fileName, long fileSize)
    {
        // The first disallowed set is named in the error; for example an interchange holding 837
        // and 835 with only "837" allowed is refused on "835".
        var refused = interchange.TransactionSets.FirstOrDefault(set => !source.AllowedMessageTypes.Contains(set, StringComparer.OrdinalIgnoreCase));
        if (source.AllowedMessageTypes.Count > 0 && refused is not null)
        {
            throw new InvalidDataException($"X12 transaction set '{refused}' is not allowed on interface '{source.Name}'.");
        }

        var context = interchange.Context;
        RequireExpected("ISA-06 sender", source.ExpectedSendingApplication, context.SenderId, source.Name);
        // The expected sending facility option is compared with the ISA-08 receiver id, not with a
        // sender field.
        RequireExpected("ISA-08 receiver", source.ExpectedSendingFacility, context.ReceiverId, source.Name);
        // Distinct sets joined by commas, such as "837,835", become both the message type and the
        // event type.
        var messageType = string.Join(',', interchange.TransactionSets.Distinct(StringComparer.OrdinalIgnoreCase));
        // Application codes come only from the first functional group and are null when the
        // interchange has none.
        var firstGroup = context.FunctionalGroups.FirstOrDefault();
        var metadata = Metadata(source, remoteEndpoint, context.SenderId, firstGroup?.ApplicationSenderCode, context.ReceiverId,
            firstGroup?.ApplicationReceiverCode, messageType, context.ControlNumber, context.UsageIndicator, context.ControlVersion,
            fileName, fileSize) with { X12 = context };
        return Build(source, SftpPayloadTypes.X12, messageType, interchange.Payload, metadata);
    }

    private static void RequireExpected(string field, string? expected, string? actual, string interfaceName)
    {
        // A blank expected value turns the check off.
        if (string.IsNullOrWhiteSpace(expected))
        {
            return;
        }

        // An HL7 HD field such as "EPIC^1.2.3^ISO" matches on its namespace id, "EPIC".
        var value = actual?.Trim() ?? string.Empty;
        // A missing actual value becomes an empty string, which fails any non-blank expectation;
        // example: actual "EPIC^1.2.3^ISO" with expected "epic" passes on its first component.
        if (!string.Equals(value, expected.Trim(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value.Split('^')[0], expected.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"{field} '{value}' does not match the expected '{expected.Trim()}' for interface '{interfaceName}'.");
        }
    }

    private static HealthcareEventMetadata Metadata(EventSource source, string remoteEndpoint, string? sendingApplication,
        string? sendingFacility, string? receivingApplication, string? receivingFacility, string messageType, string? controlId,
        string? processingId, string? version, string? fileName, long? fileSize)
    {
        // An endpoint that does not parse, such as "unknown", leaves the sender address and port
        // null.
        var sender = IPEndPoint.TryParse(remoteEndpoint, out var endpoint) ? endpoint : null;
        return new HealthcareEventMetadata(
            sendingApplication ?? string.Empty,
            sendingFacility ?? string.Empty,
            receivingApplication ?? string.Empty,
            receivingFacility ?? string.Empty,
            messageType,
            controlId ?? string.Empty,
            processingId ?? string.Empty,
            version ?? string.Empty,
            remoteEndpoint,
            sender?.Address.ToString(),
            sender?.Port,
            source.Name,
            source.BindIp,
            source.Port,
            FileName: fileName,
            FileSizeBytes: fileSize);
    }

    /// <summary>
    /// The event id is a hash of tenant, hospital, interface and payload, so the same message
    /// received twice gets the same id and the outbox recognizes it as a duplicate.
    /// </summary>
    private HealthcareEvent Build(EventSource source, string sourceType, string eventType, string payload, HealthcareEventMetadata metadata)
    {
        var gateway = options.Value;
        // Receive time and sender address are not part of the identity, so the same payload from
        // another address still gets the same id.
        var identity = string.Join('\n', gateway.TenantId, source.HospitalId.Trim(), source.Name, sourceType, payload);
        // Keeping the first 32 of the 64 hex characters of the SHA-256 gives a 128-bit id in
        // lowercase.
        var eventId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..32].ToLowerInvariant();
        return new HealthcareEvent(eventId, gateway.TenantId, source.HospitalId.Trim(), gateway.GatewayId, sourceType, eventType,
            payload, metadata, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Gathers the rule-relevant settings that the three listener option types share, so CreateAll
    /// and the per-format builders can work with any of them.
    /// </summary>
    private sealed record EventSource(
        string Name,
        string HospitalId,
        string? BindIp,
        int? Port,
        IReadOnlyCollection<string> AllowedMessageTypes,
        string? ExpectedSendingApplication,
        string? ExpectedSendingFacility);
}
