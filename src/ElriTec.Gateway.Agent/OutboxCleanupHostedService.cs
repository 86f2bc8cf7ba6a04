/*
 * Periodically deletes sent entries older than the configured retention from both the raw event
 * outbox and the activity outbox, running a first pass as soon as the service starts.
 */
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

public sealed class OutboxCleanupHostedService : BackgroundService
{
    private readonly IOptions<GatewayOptions> options;
    private readonly DurableOutbox outbox;
    private readonly DurableActivityOutbox activityOutbox;
    private readonly ILogger<OutboxCleanupHostedService> logger;

    public OutboxCleanupHostedService(
        IOptions<GatewayOptions> options,
        DurableOutbox outbox,
        DurableActivityOutbox activityOutbox,
        ILogger<OutboxCleanupHostedService> logger)
    {
        this.options = options;
        this.outbox = outbox;
        this.activityOutbox = activityOutbox;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await CleanupAsync(stoppingToken);
            // The delay follows each pass, so passes are spaced by CleanupIntervalMinutes plus
            // their own duration; cancellation during the wait ends the loop.
            await Task.Delay(TimeSpan.FromMinutes(options.Value.CleanupIntervalMinutes), stoppingToken);
        }
    }

    private async Task CleanupAsync(CancellationToken cancellationToken)
    {
        try
        {
            // One cutoff serves both outboxes: with SentRetentionDays of 7, anything sent more
            // than seven days before now is eligible.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-options.Value.SentRetentionDays);
            var deleted = await outbox.DeleteSentOlderThanAsync(cutoff, cancellationToken);
            var deletedActivities = await activityOutbox.DeleteSentOlderThanAsync(cutoff, cancellationToken);
            if (deleted > 0 || deletedActivities > 0)
            {
                logger.LogInformation("Deleted {DeletedCount} sent raw outbox files and {DeletedActivityCount} sent metadata activity files older than {SentRetentionDays} days",
                    deleted,
                    deletedActivities,
                    options.Value.SentRetentionDays);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Failures are logged and swallowed so the loop keeps running; if the raw outbox
            // deletion throws, the activity outbox is not cleaned on that pass.
            logger.LogWarning(exception, "Outbox cleanup failed; will retry on next cleanup interval");
        }
    }
}
