/*
 * Sends each healthcare event to Azure Service Bus as a JSON message, with routing and source
 * metadata copied into application properties. TrySendAsync builds the message, picks a
 * destination, asks the authorization lease for approval, and only then sends. The body is a
 * RalnodexRawEnvelope for HL7 events when compatibility mode is on, and the event itself
 * otherwise. Clients and senders are cached in two concurrent dictionaries, so repeated sends to
 * one destination reuse a connection. DisposeAsync releases the senders before the clients that
 * created them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Azure.Identity;
using Azure.Messaging.ServiceBus;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElriTec.Shared;

namespace ElriTec.Gateway.Agent;

public sealed class AzureServiceBusDeliveryClient : EventDeliveryClient, IAsyncDisposable
{
    /// <summary>
    /// Web defaults write camelCase property names. One shared static instance lets the serializer
    /// reuse its cached type metadata across every send.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Keyed by credential alone: either the managed identity host plus client id, or a connection
    /// string fingerprint. Keys that differ only in letter case share one client.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceBusClient> _clients = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the client key plus the entity name. The same entity reached through two
    /// credentials therefore gets two senders.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceBusSender> _senders = new(StringComparer.OrdinalIgnoreCase);
    private readonly GatewayOptions _options;
    private readonly ILogger<AzureServiceBusDeliveryClient> _logger;
    private readonly DirectDeliveryAuthorizationLease _authorizationLease;

    public AzureServiceBusDeliveryClient(
        IOptions<GatewayOptions> options,
        DirectDeliveryAuthorizationLease authorizationLease,
        ILogger<AzureServiceBusDeliveryClient> logger)
    {
        _options = options.Value;
        _authorizationLease = authorizationLease;
        _logger = logger;
        // Only the entity name is logged; the connection string never reaches the log.
        _logger.LogInformation("Azure Service Bus delivery credential loaded securely for configured entity {EntityName}", options.Value.ServiceBusQueueOrTopicName);
    }

    public string Name => "AzureServiceBus";

    public async Task<bool> TrySendAsync(HealthcareEvent healthcareEvent, CancellationToken cancellationToken)
    {
        // An envelope is built only when compatibility mode is on and SourceType matches "HL7"
        // ignoring case. For example, "hl7" qualifies, while an X12 event is serialized as the
        // event itself.
        RalnodexRawEnvelope? ralnodexEnvelope = _options.RalnodexCompatibilityMode && string.Equals(healthcareEvent.SourceType, "HL7", StringComparison.OrdinalIgnoreCase)
            ? RalnodexRawEnvelopeFactory.Create(healthcareEvent)
            : null;
        // The cast gives the ?? operator a common type. Serializing as object makes
        // System.Text.Json write the runtime type's properties.
        object messageBody = ralnodexEnvelope ?? (object)healthcareEvent;
        // MessageId and CorrelationId take the envelope values when there is an envelope.
        // Otherwise they fall back to the event id and the metadata message control id.
        var message = new ServiceBusMessage(JsonSerializer.Serialize(messageBody, JsonOptions))
        {
            MessageId = ralnodexEnvelope?.MessageId ?? healthcareEvent.EventId,
            Subject = healthcareEvent.EventType,
            ContentType = "application/json",
            CorrelationId = ralnodexEnvelope?.CorrelationId ?? healthcareEvent.Metadata.MessageControlId
        };

        // Properties let subscribers filter without parsing the body. Missing strings become ""
        // and missing numbers become 0, so a null SenderPort and a real port 0 look the same
        // downstream.
        message.ApplicationProperties["tenantId"] = healthcareEvent.TenantId;
        message.ApplicationProperties["hospitalId"] = healthcareEvent.HospitalId;
        message.ApplicationProperties["gatewayId"] = healthcareEvent.GatewayId;
        message.ApplicationProperties["sourceType"] = healthcareEvent.SourceType;
        message.ApplicationProperties["eventType"] = healthcareEvent.EventType;
        message.ApplicationProperties["messageType"] = healthcareEvent.Metadata.MessageType ?? string.Empty;
        message.ApplicationProperties["sendingApplication"] = healthcareEvent.Metadata.SendingApplication ?? string.Empty;
        message.ApplicationProperties["sendingFacility"] = healthcareEvent.Metadata.SendingFacility ?? string.Empty;
        message.ApplicationProperties["receivingApplication"] = healthcareEvent.Metadata.ReceivingApplication ?? string.Empty;
        message.ApplicationProperties["receivingFacility"] = healthcareEvent.Metadata.ReceivingFacility ?? string.Empty;
        message.ApplicationProperties["messageControlId"] = healthcareEvent.Metadata.MessageControlId ?? string.Empty;
        message.ApplicationProperties["processingId"] = healthcareEvent.Metadata.ProcessingId ?? string.Empty;
        message.ApplicationProperties["hl7Version"] = healthcareEvent.Metadata.Version ?? string.Empty;
        message.ApplicationProperties["remoteEndpoint"] = healthcareEvent.Metadata.RemoteEndpoint ?? string.Empty;
        message.ApplicationProperties["senderIp"] = healthcareEvent.Metadata.SenderIp ?? string.Empty;
        message.ApplicationProperties["senderPort"] = healthcareEvent.Metadata.SenderPort ?? 0;
        message.ApplicationProperties["listenerName"] = healthcareEvent.Metadata.ListenerName ?? string.Empty;
        message.ApplicationProperties["listenerBindIp"] = healthcareEvent.Metadata.ListenerBindIp ?? string.Empty;
        message.ApplicationProperties["listenerPort"] = healthcareEvent.Metadata.ListenerPort ?? 0;
        message.ApplicationProperties["payloadEncoding"] = healthcareEvent.Metadata.PayloadEncoding ?? string.Empty;
        message.ApplicationProperties["fileName"] = healthcareEvent.Metadata.FileName ?? string.Empty;
        message.ApplicationProperties["fileSizeBytes"] = healthcareEvent.Metadata.FileSizeBytes ?? 0;
        // The "O" format is round-trip ISO 8601 and keeps the offset and fractional seconds.
        message.ApplicationProperties["eventTimestamp"] = healthcareEvent.Timestamp.ToString("O");
        if (ralnodexEnvelope is not null)
        {
            // These four properties exist only on envelope messages, so filters on them match HL7
            // traffic in compatibility mode alone.
            message.ApplicationProperties["messageId"] = ralnodexEnvelope.MessageId;
            message.ApplicationProperties["correlationId"] = ralnodexEnvelope.CorrelationId;
            message.ApplicationProperties["triggerEvent"] = ralnodexEnvelope.TriggerEvent;
            message.ApplicationProperties["patientId"] = ralnodexEnvelope.PatientId;
        }
        if (healthcareEvent.Metadata.X12 is { } x12)
        {
            // Transaction sets from all functional groups are flattened once, then reused by the
            // three transaction-set properties below.
            var transactionSets = x12.FunctionalGroups
                .SelectMany(group => group.TransactionSets)
                .ToArray();
            message.ApplicationProperties["x12SenderIdQualifier"] = x12.SenderIdQualifier;
            message.ApplicationProperties["x12SenderId"] = x12.SenderId;
            message.ApplicationProperties["x12ReceiverIdQualifier"] = x12.ReceiverIdQualifier;
            message.ApplicationProperties["x12ReceiverId"] = x12.ReceiverId;
            message.ApplicationProperties["x12InterchangeDate"] = x12.InterchangeDate;
            message.ApplicationProperties["x12InterchangeTime"] = x12.InterchangeTime;
            message.ApplicationProperties["x12ControlVersion"] = x12.ControlVersion;
            message.ApplicationProperties["x12ControlNumber"] = x12.ControlNumber;
            message.ApplicationProperties["x12AcknowledgmentRequested"] = x12.AcknowledgmentRequested;
            message.ApplicationProperties["x12UsageIndicator"] = x12.UsageIndicator;
            // Duplicate codes are removed ignoring case and the first spelling is kept. For
            // example, groups "HC", "hc", "HP" give "HC,HP". Control numbers below are not
            // deduplicated.
            message.ApplicationProperties["x12FunctionalIdentifiers"] = string.Join(',', x12.FunctionalGroups.Select(group => group.FunctionalIdentifierCode).Distinct(StringComparer.OrdinalIgnoreCase));
            message.ApplicationProperties["x12GroupControlNumbers"] = string.Join(',', x12.FunctionalGroups.Select(group => group.GroupControlNumber));
            message.ApplicationProperties["x12TransactionSetIdentifiers"] = string.Join(',', transactionSets.Select(transaction => transaction.IdentifierCode).Distinct(StringComparer.OrdinalIgnoreCase));
            message.ApplicationProperties["x12TransactionSetControlNumbers"] = string.Join(',', transactionSets.Select(transaction => transaction.ControlNumber));
            // Blank or whitespace implementation references are dropped before deduplication, so
            // the value can be an empty string.
            message.ApplicationProperties["x12ImplementationVersions"] = string.Join(',', transactionSets.Select(transaction => transaction.ImplementationConventionReference).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase));
        }
        if (healthcareEvent.BlobArchiveUri is not null)
        {
            message.ApplicationProperties["blobArchiveUri"] = healthcareEvent.BlobArchiveUri.ToString();
        }

        // Resolving here can throw InvalidOperationException when managed identity is enabled
        // without a namespace host. That happens before any authorization check or send.
        ServiceBusDestination destination = ResolveDestination(healthcareEvent);
        bool storeAndForwardAuthorizationAccepted = await _authorizationLease.EnsureAuthorizedAsync(
            healthcareEvent,
            destination.NamespaceHost,
            destination.EntityName,
            cancellationToken);
        // When the lease declines, nothing is sent and no sender or client is created for this
        // destination.
        if (!storeAndForwardAuthorizationAccepted)
        {
            return false;
        }

        _logger.LogInformation("Sending event {EventId} to Azure Service Bus entity {EntityName} using AMQP WebSockets", healthcareEvent.EventId, destination.EntityName);
        // A send failure is not caught, so it propagates to the caller instead of turning into a
        // false result.
        await SenderFor(destination).SendMessageAsync(message, cancellationToken);
        // The tracking event follows only a completed raw send. Its failure is logged and true is
        // still returned, because the raw event already went out. Cancellation is excluded from
        // the catch and still propagates.
        if (ralnodexEnvelope is not null && !string.IsNullOrWhiteSpace(_options.ServiceBusTrackingTopicName))
        {
            try
            {
                await PublishRalnodexTrackingEventAsync(destination, healthcareEvent, ralnodexEnvelope, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Raw event {EventId} was delivered, but its RALNODEX tracking event could not be published", healthcareEvent.EventId);
            }
        }
        return true;
    }

    private ServiceBusDestination ResolveDestination(HealthcareEvent healthcareEvent)
    {
        SftpBulkFileListenerOptions? managedFeedListener = _options.SftpBulkFileListeners.FirstOrDefault(candidate =>
            candidate.Enabled &&
            !candidate.UseDefaultServiceBusDestination &&
            (healthcareEvent.Metadata.RemoteEndpoint?.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) ?? false) &&
            string.Equals(candidate.Name, healthcareEvent.Metadata.ListenerName, StringComparison.OrdinalIgnoreCase));
        if (managedFeedListener is not null)
        {
            // Listener destinations always carry the listener's own connection string and an empty
            // client id, and take the namespace host parsed from that string.
            return new ServiceBusDestination(
                ConnectionString: managedFeedListener.ServiceBusConnectionString,
                NamespaceHost: ServiceBusCredentialIntrospection.FromConnectionString(managedFeedListener.ServiceBusConnectionString).NamespaceHost,
                ManagedIdentityClientId: string.Empty,
                EntityName: ServiceBusEntityResolver.Resolve(
                    managedFeedListener.ServiceBusRoutingMode,
                    managedFeedListener.ServiceBusQueueOrTopicName,
                    managedFeedListener.ServiceBusHospitalQueueNameFormat,
                    healthcareEvent.TenantId,
                    healthcareEvent.HospitalId,
                    healthcareEvent.GatewayId));
        }

        // With managed identity the connection string is left empty, which makes
        // UseManagedIdentity true. Without it the client id is left empty.
        return new ServiceBusDestination(
            ConnectionString: _options.ServiceBusUseManagedIdentity ? string.Empty : _options.ServiceBusConnectionString,
            NamespaceHost: ResolveNamespaceHost(),
            ManagedIdentityClientId: _options.ServiceBusUseManagedIdentity ? _options.ServiceBusManagedIdentityClientId : string.Empty,
            EntityName: ServiceBusEntityResolver.Resolve(
                _options.ServiceBusRoutingMode,
                _options.ServiceBusQueueOrTopicName,
                _options.ServiceBusHospitalQueueNameFormat,
                healthcareEvent.TenantId,
                healthcareEvent.HospitalId,
                healthcareEvent.GatewayId));
    }

    /// <summary>
    /// Example: a managed-identity destination gives a client key like "managed-identity|host|id"
    /// and a sender key like "managed-identity|host|id|orders". The client is looked up only when
    /// the sender key is new.
    /// </summary>
    private ServiceBusSender SenderFor(ServiceBusDestination destination)
    {
        string clientKey = destination.UseManagedIdentity
            ? $"managed-identity|{destination.NamespaceHost}|{destination.ManagedIdentityClientId}"
            : ServiceBusCredentialIntrospection.FromConnectionString(destination.ConnectionString).Fingerprint;
        string cacheKey = $"{clientKey}|{destination.EntityName}";
        return _senders.GetOrAdd(cacheKey, _ =>
        {
            ServiceBusClient client = _clients.GetOrAdd(clientKey, _ => CreateClient(destination));
            return client.CreateSender(destination.EntityName);
        });
    }

    /// <summary>
    /// WebSockets carry AMQP over port 443. TryTimeout bounds each attempt, in seconds taken from
    /// the options.
    /// </summary>
    private ServiceBusClient CreateClient(ServiceBusDestination destination)
    {
        var clientOptions = new ServiceBusClientOptions
        {
            TransportType = ServiceBusTransportType.AmqpWebSockets,
            RetryOptions = new ServiceBusRetryOptions
            {
                TryTimeout = TimeSpan.FromSeconds(_options.ServiceBusTryTimeoutSeconds)
            }
        };

        if (!destination.UseManagedIdentity)
        {
            return new ServiceBusClient(destination.ConnectionString, clientOptions);
        }

        // A blank client id is passed as null, so DefaultAzureCredential uses its own default
        // identity selection rather than a specific user-assigned one.
        var credential = new DefaultAzureCredential(new DefaultAzureCredentialOptions
        {
            ManagedIdentityClientId = string.IsNullOrWhiteSpace(destination.ManagedIdentityClientId)
                ? null
                : destination.ManagedIdentityClientId
        });
        // With a token credential, the client is built from the namespace host rather than a
        // connection string.
        return new ServiceBusClient(destination.NamespaceHost, credential, clientOptions);
    }

    /// <summary>
    /// Managed identity requires an explicit host in the options. Otherwise the host is parsed out
    /// of the gateway connection string.
    /// </summary>
    private string ResolveNamespaceHost()
    {
        if (_options.ServiceBusUseManagedIdentity)
        {
            if (string.IsNullOrWhiteSpace(_options.ServiceBusNamespaceHost))
            {
                throw new InvalidOperationException("Gateway:ServiceBusNamespaceHost is required when managed identity delivery is enabled.");
            }

            return _options.ServiceBusNamespaceHost;
        }

        return ServiceBusCredentialIntrospection.FromConnectionString(_options.ServiceBusConnectionString).NamespaceHost;
    }

    private async Task PublishRalnodexTrackingEventAsync(
        ServiceBusDestination rawDestination,
        HealthcareEvent healthcareEvent,
        RalnodexRawEnvelope envelope,
        CancellationToken cancellationToken)
    {
        // The record copy keeps the raw destination's credentials and swaps only the entity. The
        // cached client is reused, and a separate sender is cached for the tracking topic.
        var trackingDestination = rawDestination with { EntityName = _options.ServiceBusTrackingTopicName };
        var payload = new
        {
            eventId = envelope.MessageId,
            correlationId = envelope.CorrelationId,
            tenantId = envelope.TenantId,
            hospitalId = envelope.HospitalId,
            sourceSystemId = envelope.SendingApplication,
            facilityId = envelope.SendingFacility,
            flowType = envelope.TriggerEvent,
            patientId = envelope.PatientId,
            trackedObjectType = "INGESTION",
            processingStage = "RECEIVED",
            serviceName = "elritec-gateway-agent",
            metadata = new
            {
                gatewayId = healthcareEvent.GatewayId,
                transportType = "MLLP",
                sourceRemoteIp = healthcareEvent.Metadata.SenderIp,
                sourceRemotePort = healthcareEvent.Metadata.SenderPort,
                inboundPort = healthcareEvent.Metadata.ListenerPort,
                archiveUri = envelope.ArchiveUri,
                archiveContainer = envelope.ArchiveContainer,
                archiveBlobName = envelope.ArchiveBlobName,
                archiveContentHash = envelope.ArchiveContentHash,
                serviceBusDestinationType = "LOCAL_OUTBOX"
            },
            eventTimestamp = healthcareEvent.Timestamp
        };
        var message = new ServiceBusMessage(JsonSerializer.Serialize(payload, JsonOptions))
        {
            MessageId = $"{envelope.MessageId}:INGESTION:RECEIVED",
            CorrelationId = envelope.CorrelationId,
            Subject = "INGESTION.RECEIVED",
            ContentType = "application/json"
        };
        await SenderFor(trackingDestination).SendMessageAsync(message, cancellationToken);
    }

    /// <summary>
    /// Senders are closed before clients, since each sender was created from one of the cached
    /// clients.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (ServiceBusSender sender in _senders.Values)
        {
            await sender.DisposeAsync();
        }

        foreach (ServiceBusClient client in _clients.Values)
        {
            await client.DisposeAsync();
        }
    }

    private sealed record ServiceBusDestination(
        string ConnectionString,
        string NamespaceHost,
        string ManagedIdentityClientId,
        string EntityName)
    {
        /// <summary>
        /// An empty or whitespace connection string is what marks a destination as using managed
        /// identity; there is no separate flag.
        /// </summary>
        public bool UseManagedIdentity => string.IsNullOrWhiteSpace(ConnectionString);
    }
}
