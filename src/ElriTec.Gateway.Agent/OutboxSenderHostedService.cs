using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Runs DeliveryWorkerCount workers that claim ready outbox events in batches of SendBatchSize,
/// archive them to Blob Storage where an archive container is configured, hand them to the
/// configured delivery client and record the outcome as activity.
/// </summary>
public sealed class OutboxSenderHostedService(
    IOptions<GatewayOptions> options,
    DurableOutbox outbox,
    DurableActivityOutbox activityOutbox,
    EventDeliveryClient deliveryClient,
    BlobArchiveClient blobArchive,
    ILogger<OutboxSenderHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(1);

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Gateway outbox sender started with {WorkerCount} worker(s) delivering through {DeliveryClient}",
            options.Value.DeliveryWorkerCount, deliveryClient.Name);
        // A DeliveryWorkerCount of 0 completes at once, and nothing is delivered.
        return Task.WhenAll(Enumerable.Range(0, options.Value.DeliveryWorkerCount).Select(_ => RunWorkerAsync(stoppingToken)));
    }

    private async Task RunWorkerAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Within a worker, claimed events are delivered one after another.
            var claims = outbox.ClaimReady(options.Value.SendBatchSize);
            foreach (var claim in claims)
            {
                await DeliverAsync(claim, stoppingToken);
            }

            // The worker sleeps only after an empty claim, so a backlog is drained without pause.
            if (claims.Count == 0)
            {
                await Task.Delay(IdleDelay, stoppingToken);
            }
        }
    }

    private async Task DeliverAsync(OutboxClaim<HealthcareEvent> claim, CancellationToken cancellationToken)
    {
        var healthcareEvent = claim.Item;
        bool delivered;
        string error;
        try
        {
            // In Blob-only mode the blob is the delivery itself, so it is not archived twice.
            if (blobArchive.IsEnabled && deliveryClient is not AzureBlobStorageDeliveryClient)
            {
                // Archiving runs on every delivery attempt, and the archive URI travels on this
                // copy of the event.
                healthcareEvent = healthcareEvent with { BlobArchiveUri = await blobArchive.TryArchiveAsync(healthcareEvent, cancellationToken) };
            }

            delivered = await deliveryClient.TrySendAsync(healthcareEvent, cancellationToken);
            error = delivered ? string.Empty : $"{deliveryClient.Name} did not accept the event.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            delivered = false;
            error = exception.Message;
            logger.LogWarning(exception, "Delivery of event {EventId} through {DeliveryClient} failed", claim.Id, deliveryClient.Name);
        }

        // Failed in the result means this failure used up the attempts and the event left the
        // queue.
        var result = await outbox.ReleaseAsync(claim, delivered, error, cancellationToken);
        if (delivered)
        {
            logger.LogInformation("Delivered event {EventId} through {DeliveryClient} after {Attempts} attempt(s)", result.EventId, deliveryClient.Name, result.Attempts);
            // Only delivered events are recorded as billable.
            await activityOutbox.RecordAsync(healthcareEvent, "sent", billable: true, cancellationToken);
        }
        else if (result.Failed)
        {
            logger.LogError("Event {EventId} failed {Attempts} delivery attempts and was moved to the failed folder: {Error}", result.EventId, result.Attempts, error);
            await activityOutbox.RecordAsync(healthcareEvent, "failed", billable: false, cancellationToken);
        }
        else
        {
            // The event stays queued and is claimed again later.
            logger.LogWarning("Event {EventId} stays queued after delivery attempt {Attempts}: {Error}", result.EventId, result.Attempts, error);
        }
    }
}
