/*
 * Accepts HL7 traffic over MLLP on every configured listener, each run as its own accept loop
 * within one background service. A connection is admitted only if its remote address passes the
 * listener's sender allowlist and a free concurrency slot exists. It is then handled on a detached
 * task, optionally wrapped in TLS. Each framed payload is split into HL7 messages, turned into
 * gateway events and written to the durable outbox, and only then is an ACK returned on the same
 * stream; validation and storage failures produce a NACK instead. The connection keeps reading
 * frames until the reader yields nothing, the idle timeout elapses or the host shuts down.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using ElriTec.Shared;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

public sealed class MllpListenerHostedService : BackgroundService
{
    private readonly IOptions<GatewayOptions> options;
    private readonly GatewayEventFactory eventFactory;
    private readonly DurableOutbox outbox;
    private readonly DurableActivityOutbox activityOutbox;
    private readonly ILogger<MllpListenerHostedService> logger;

    public MllpListenerHostedService(IOptions<GatewayOptions> options, GatewayEventFactory eventFactory,
        DurableOutbox outbox, DurableActivityOutbox activityOutbox, ILogger<MllpListenerHostedService> logger)
    {
        this.options = options;
        this.eventFactory = eventFactory;
        this.outbox = outbox;
        this.activityOutbox = activityOutbox;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Runs one accept loop per configured listener concurrently; the service's task completes
        // only when every loop has ended, which on shutdown happens as each pending accept is
        // cancelled.
        await Task.WhenAll(options.Value.Listeners.Select(listener => RunListenerAsync(listener, stoppingToken)));
    }

    private async Task RunListenerAsync(GatewayListenerOptions listenerOptions, CancellationToken stoppingToken)
    {
        // An invalid allowlist is logged but does not stop the listener from starting; per the
        // message, the bad entries authorize no one, so senders relying on them are rejected
        // below.
        if (!IpAllowlistPolicy.TryValidateRanges(listenerOptions.AllowedSenderIpRanges, out var ipValidationError))
            logger.LogError("Gateway MLLP listener {Listener} has an invalid sender allowlist. Invalid entries will not authorize senders: {ValidationError}",
                listenerOptions.Name, ipValidationError);

        // IPAddress.Parse throws on a malformed BindIp, which faults this listener's task before
        // it starts listening.
        var address = IPAddress.Parse(listenerOptions.BindIp);
        var listener = new TcpListener(address, listenerOptions.Port);
        // The slot count caps concurrent handlers for this listener only; each listener gets its
        // own semaphore. It is not disposed, because detached handlers release their slots after
        // this loop has ended.
        var connectionSlots = new SemaphoreSlim(listenerOptions.MaxConcurrentConnections);
        listener.Start();
        logger.LogInformation(
            "Gateway MLLP listener {Listener} started on {BindIp}:{Port} maxConnections={MaxConnections} maxFrameBytes={MaxFrameBytes} idleTimeoutSeconds={IdleTimeoutSeconds}",
            listenerOptions.Name,
            listenerOptions.BindIp,
            listenerOptions.Port,
            listenerOptions.MaxConcurrentConnections,
            listenerOptions.MaxFrameBytes,
            listenerOptions.IdleTimeoutSeconds);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stoppingToken);
                var senderAddress = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
                // A connection whose remote address cannot be read as an IP endpoint is treated as
                // unauthorized and closed immediately, before any slot is taken.
                if (senderAddress is null || !IpAllowlistPolicy.IsAllowed(senderAddress, listenerOptions.AllowedSenderIpRanges))
                {
                    logger.LogWarning("Rejected MLLP connection from unauthorized sender {RemoteEndpoint} for listener {Listener}",
                        client.Client.RemoteEndPoint?.ToString() ?? "unknown", listenerOptions.Name);
                    client.Dispose();
                    continue;
                }

                // A zero timeout makes this a non-blocking try: with MaxConcurrentConnections of 4
                // and four handlers running, a fifth connection is closed at once rather than
                // queued.
                var acquired = await connectionSlots.WaitAsync(TimeSpan.Zero, stoppingToken);
                if (!acquired)
                {
                    logger.LogWarning("Rejected MLLP connection from {RemoteEndpoint} because listener {Listener} is at connection limit",
                        client.Client.RemoteEndPoint?.ToString() ?? "unknown", listenerOptions.Name);
                    client.Dispose();
                    continue;
                }

                // The handler runs detached so the loop can accept the next client at once; the
                // finally returns the slot whether the handler completes or throws.
                _ = Task.Run(async () =>
                {
                    try { await HandleClientAsync(listenerOptions, client, stoppingToken); }
                    finally { connectionSlots.Release(); }
                }, stoppingToken);
            }
        }
        finally
        {
            // Stop runs on every exit from the loop, including the cancellation thrown by
            // AcceptTcpClientAsync at shutdown; it closes only the listening socket, not
            // connections already accepted.
            listener.Stop();
        }
    }

    private async Task HandleClientAsync(GatewayListenerOptions listenerOptions, TcpClient client, CancellationToken cancellationToken)
    {
        // Disposing the client when the handler returns closes the connection on every exit path.
        using var _ = client;
        var remoteEndpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";

        try
        {
            using var stream = await OpenStreamAsync(listenerOptions, client, cancellationToken);
            while (!cancellationToken.IsCancellationRequested && client.Connected)
            {
                // A fresh linked source per frame restarts the idle clock for each frame, so
                // IdleTimeoutSeconds bounds the wait for one frame rather than the connection's
                // lifetime, while host shutdown still cancels the read.
                using var frameTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                frameTimeout.CancelAfter(TimeSpan.FromSeconds(listenerOptions.IdleTimeoutSeconds));
                var payload = await MllpFrameReader.ReadFrameAsync(stream, listenerOptions.MaxFrameBytes, frameTimeout.Token);
                // When the reader yields no payload, the handler returns and the connection is
                // closed without a reply.
                if (payload is null)
                {
                    return;
                }

                try
                {
                    var messages = Hl7MessageBatchSplitter.Split(payload);
                    // ToArray creates every event before any enqueue, so if Split or Create throws
                    // InvalidDataException, nothing from this payload has been queued when the
                    // NACK is sent.
                    var healthcareEvents = messages.Select(message => eventFactory.Create(listenerOptions, message, remoteEndpoint)).ToArray();
                    foreach (var healthcareEvent in healthcareEvents)
                    {
                        var queued = await outbox.TryEnqueueAsync(healthcareEvent, cancellationToken);
                        // A false result is handled as a duplicate: the payload is still
                        // acknowledged, and a non-billable "duplicate" activity keyed by the event
                        // id is recorded instead of a second raw event.
                        if (!queued)
                        {
                            await activityOutbox.EnqueueAsync(new GatewayEventActivity(
                                healthcareEvent.EventId,
                                healthcareEvent.TenantId,
                                healthcareEvent.HospitalId,
                                healthcareEvent.GatewayId,
                                healthcareEvent.SourceType,
                                healthcareEvent.EventType,
                                healthcareEvent.Metadata,
                                options.Value.DeliveryMode,
                                options.Value.ServiceBusQueueOrTopicName,
                                "duplicate",
                                Billable: false,
                                DateTimeOffset.UtcNow,
                                ActivityId: GatewayActivityIdentity.For(healthcareEvent.EventId, "duplicate")), cancellationToken);
                            logger.LogInformation("Accepted duplicate HL7 event {EventId} from {RemoteEndpoint}; duplicate evidence was queued",
                                healthcareEvent.EventId, remoteEndpoint);
                        }
                    }
                    // One ACK covers the whole payload and is written only after every event was
                    // queued or recorded as a duplicate; an exception other than the two caught
                    // below skips it and ends the connection.
                    await MllpAcknowledgement.WriteAckAsync(stream, payload, cancellationToken);
                    logger.LogInformation("Queued {MessageCount} HL7 event(s) from {RemoteEndpoint}: {EventIds}",
                        healthcareEvents.Length, remoteEndpoint, string.Join(",", healthcareEvents.Select(healthcareEvent => healthcareEvent.EventId)));
                }
                catch (InvalidDataException exception)
                {
                    await MllpAcknowledgement.WriteNackAsync(stream, payload, exception.Message, cancellationToken);
                    logger.LogWarning(exception, "Rejected HL7 message from {RemoteEndpoint}", remoteEndpoint);
                }
                catch (GatewayStorageUnavailableException exception)
                {
                    // The storage error detail goes only to the log; the sender gets a fixed retry
                    // message, and the connection stays open for its next frame.
                    await MllpAcknowledgement.WriteNackAsync(stream, payload, "Gateway durable storage unavailable; retry later.", cancellationToken);
                    logger.LogError(exception, "Rejected HL7 message from {RemoteEndpoint} because durable storage is unavailable", remoteEndpoint);
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // An OperationCanceledException is not logged here and passes out of the method; other
            // failures, such as a failed TLS handshake, are logged once and end the connection.
            logger.LogError(exception, "MLLP connection failed from {RemoteEndpoint}", remoteEndpoint);
        }
    }

    private async Task<Stream> OpenStreamAsync(GatewayListenerOptions listenerOptions, TcpClient client, CancellationToken cancellationToken)
    {
        var networkStream = client.GetStream();
        // Without RequireTls the raw network stream is used and no certificate settings apply.
        if (!listenerOptions.RequireTls)
            return networkStream;

        var sslStream = new SslStream(networkStream, false, (_, certificate, _, policyErrors) =>
            ValidateClientCertificate(listenerOptions, certificate, policyErrors));
        // The server certificate is loaded anew for each connection; only TLS 1.2 and 1.3 are
        // offered, and revocation of the client certificate chain is checked online.
        await sslStream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = LoadServerCertificate(listenerOptions),
            ClientCertificateRequired = listenerOptions.RequireClientCertificate,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.Online
        }, cancellationToken);
        return sslStream;
    }

    private static bool ValidateClientCertificate(GatewayListenerOptions listenerOptions, X509Certificate? certificate, SslPolicyErrors policyErrors)
    {
        // When client certificates are not required, any certificate or none is accepted,
        // including one with chain errors.
        if (!listenerOptions.RequireClientCertificate)
            return true;

        if (certificate is null || policyErrors != SslPolicyErrors.None)
            return false;

        // Thumbprints are compared with spaces removed and case ignored, so a configured "AB CD
        // 12" matches a hash string "ABCD12"; an empty allow list rejects every client.
        var thumbprint = certificate.GetCertHashString().Replace(" ", string.Empty, StringComparison.Ordinal);
        return listenerOptions.AllowedClientCertificateThumbprints.Any(allowed =>
            string.Equals(allowed.Replace(" ", string.Empty, StringComparison.Ordinal), thumbprint, StringComparison.OrdinalIgnoreCase));
    }

    internal static X509Certificate2 LoadServerCertificate(GatewayListenerOptions listenerOptions)
    {
        // A configured file path takes precedence over the thumbprint lookup. The key is not
        // ephemeral, because the Windows TLS stack cannot use an ephemeral private key.
        if (!string.IsNullOrWhiteSpace(listenerOptions.ServerCertificatePath))
        {
            return new X509Certificate2(
                listenerOptions.ServerCertificatePath,
                listenerOptions.ServerCertificatePassword,
                X509KeyStorageFlags.MachineKeySet);
        }

        // Only spaces are stripped from the configured thumbprint before the case-insensitive
        // match below.
        var expected = listenerOptions.ServerCertificateThumbprint.Replace(" ", string.Empty, StringComparison.Ordinal);
        // The machine store is searched before the current user's, and a match without a private
        // key is skipped, since the server cannot complete a handshake with it.
        foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            var certificate = store.Certificates.FirstOrDefault(candidate =>
                candidate.HasPrivateKey && string.Equals(candidate.Thumbprint, expected, StringComparison.OrdinalIgnoreCase));
            if (certificate is not null)
                return certificate;
        }

        // Reaching here fails TLS setup for this connection only, which the handler logs as a
        // connection failure.
        throw new InvalidOperationException($"MLLP server certificate '{listenerOptions.ServerCertificateThumbprint}' was not found or has no private key.");
    }
}
