using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Reports the gateway's interfaces and pending outbox count to the cloud every
/// HeartbeatIntervalSeconds. A failed heartbeat is logged and the next one is sent on schedule.
/// </summary>
public sealed class GatewayHeartbeatHostedService(
    IOptions<GatewayOptions> options,
    CloudEventClient cloud,
    DurableOutbox outbox,
    ILogger<GatewayHeartbeatHostedService> logger) : BackgroundService
{
    /// <summary>
    /// Three parts, for example "1.4.2"; the update check parses this value, and "0.0.0" is used
    /// when the assembly has no version.
    /// </summary>
    public static string Version => typeof(GatewayHeartbeatHostedService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // False means the cloud answered but refused the heartbeat; transport errors are
                // caught below.
                if (!await cloud.TrySendHeartbeatAsync(BuildHeartbeat(), stoppingToken))
                {
                    logger.LogWarning("Cloud did not accept the gateway heartbeat");
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "Gateway heartbeat failed; the next one is sent on schedule");
            }

            // The interval counts from the end of one heartbeat, so a slow send pushes the next
            // one back.
            await Task.Delay(TimeSpan.FromSeconds(options.Value.HeartbeatIntervalSeconds), stoppingToken);
        }
    }

    private GatewayHeartbeat BuildHeartbeat()
    {
        var gateway = options.Value;
        // The "listening" and "polling" states are fixed labels, not probes. MLLP listeners are
        // always listed, while API and SFTP listeners are listed only when enabled.
        var listeners = gateway.Listeners
            .Select(listener => new GatewayListenerHealth(listener.Name, listener.HospitalId, listener.BindIp, listener.Port, "listening",
                listener.AllowedSenderIpRanges, listener.AllowedMessageTypes, listener.ExpectedSendingApplication,
                listener.ExpectedSendingFacility, listener.MaxConcurrentConnections, listener.IdleTimeoutSeconds, listener.MaxFrameBytes))
            .Concat(gateway.ApiListeners.Where(listener => listener.Enabled)
                .Select(listener => new GatewayListenerHealth(listener.Name, listener.HospitalId, listener.BindIp, listener.Port, "listening",
                    listener.AllowedSenderIpRanges, listener.AllowedMessageTypes, listener.ExpectedSendingApplication, listener.ExpectedSendingFacility)))
            .Concat(gateway.SftpBulkFileListeners.Where(listener => listener.Enabled)
                .Select(listener => new GatewayListenerHealth(listener.Name, listener.HospitalId, listener.Host, listener.Port, "polling",
                    AllowedMessageTypes: listener.AllowedMessageTypes, ExpectedSendingApplication: listener.ExpectedSendingApplication,
                    ExpectedSendingFacility: listener.ExpectedSendingFacility)))
            .ToArray();
        return new GatewayHeartbeat(
            gateway.TenantId,
            gateway.HospitalId,
            gateway.GatewayId,
            Version,
            "running",
            outbox.PendingCount,
            listeners,
            DateTimeOffset.UtcNow,
            gateway.DeliveryMode,
            DeliveryTarget(gateway),
            gateway.DeploymentModel,
            gateway.Facilities);
    }

    /// <summary>
    /// The Blob container is reported without its query, so the SAS token never leaves the gateway.
    /// </summary>
    private static string DeliveryTarget(GatewayOptions gateway)
    {
        if (GatewayDeliveryModes.UsesServiceBus(gateway.DeliveryMode))
        {
            return gateway.ServiceBusQueueOrTopicName;
        }

        return GatewayDeliveryModes.UsesBlobStorage(gateway.DeliveryMode) && Uri.TryCreate(gateway.BlobArchiveContainerUrl, UriKind.Absolute, out var container)
            ? container.GetLeftPart(UriPartial.Path)
            : gateway.CloudEndpoint.ToString();
    }
}
