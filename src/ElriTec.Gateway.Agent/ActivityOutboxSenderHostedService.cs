using System.Net;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Holds every activity worker back after the cloud answered with a transient failure, for as
/// long as its Retry-After asked.
/// </summary>
public sealed class ActivityDeliveryBackoff
{
    private long _notBeforeUtcTicks;

    public TimeSpan Remaining => TimeSpan.FromTicks(Math.Max(0, Interlocked.Read(ref _notBeforeUtcTicks) - DateTimeOffset.UtcNow.UtcTicks));

    /// <summary>
    /// A shorter hold never cuts a longer one that is already running.
    /// </summary>
    public void HoldFor(TimeSpan delay)
    {
        var until = DateTimeOffset.UtcNow.Add(delay).UtcTicks;
        long current;
        do
        {
            current = Interlocked.Read(ref _notBeforeUtcTicks);
        }
        while (until > current && Interlocked.CompareExchange(ref _notBeforeUtcTicks, until, current) != current);
    }

    public Task WaitAsync(CancellationToken cancellationToken)
    {
        var remaining = Remaining;
        return remaining > TimeSpan.Zero ? Task.Delay(remaining, cancellationToken) : Task.CompletedTask;
    }
}

/// <summary>
/// Sends queued activity records to the cloud in batches of SendBatchSize with ActivityWorkerCount
/// workers. A transient refusal (429, 503, ...) holds all workers back for its Retry-After, or for
/// RetryBaseDelaySeconds when none was given.
/// </summary>
public sealed class ActivityOutboxSenderHostedService(
    IOptions<GatewayOptions> options,
    DurableActivityOutbox activityOutbox,
    CloudEventClient cloud,
    ActivityDeliveryBackoff backoff,
    ILogger<ActivityOutboxSenderHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(1);

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => Task.WhenAll(Enumerable.Range(0, options.Value.ActivityWorkerCount).Select(_ => RunWorkerAsync(stoppingToken)));

    private async Task RunWorkerAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await backoff.WaitAsync(stoppingToken);
            var claims = activityOutbox.ClaimReady(options.Value.SendBatchSize);
            if (claims.Count == 0)
            {
                await Task.Delay(IdleDelay, stoppingToken);
                continue;
            }

            CloudActivitySendResult result;
            try
            {
                result = await cloud.TrySendActivityBatchAsync(claims.Select(claim => claim.Item).ToArray(), stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "Activity batch of {Count} record(s) could not reach the cloud", claims.Count);
                result = new CloudActivitySendResult(false, HttpStatusCode.ServiceUnavailable, null);
            }

            if (!result.Succeeded && result.IsTransient)
            {
                var hold = result.RetryAfter ?? TimeSpan.FromSeconds(options.Value.RetryBaseDelaySeconds);
                backoff.HoldFor(hold);
                logger.LogWarning("Cloud refused activity batch with HTTP {StatusCode}; holding activity delivery for {Delay}", (int)result.StatusCode, hold);
            }

            var error = result.Succeeded ? string.Empty : $"Cloud activity batch returned HTTP {(int)result.StatusCode}.";
            foreach (var claim in claims)
            {
                await activityOutbox.ReleaseAsync(claim, result.Succeeded, error, stoppingToken);
            }
        }
    }
}
