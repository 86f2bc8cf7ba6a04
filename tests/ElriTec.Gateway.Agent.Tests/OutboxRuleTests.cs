/*
 * Checks the rules of DurableOutbox's file-backed queue: deduplication by event id, exclusive
 * claims, retry delays, the move to the failed folder, and takeover of stale claims. It also
 * covers ActivityDeliveryBackoff and CloudActivitySendResult. Every outbox gets a fresh temporary
 * directory and a free-space floor of 0, so the disk check does not refuse. Tests follow the order
 * TryEnqueueAsync, then ClaimReady, then ReleaseAsync.
 */
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent.Tests;

public class OutboxRuleTests
{
    /// <summary>
    /// The 60-second base delay keeps a failed event from becoming ready again while a test runs.
    /// Passing 0 makes it claimable again at once.
    /// </summary>
    private static DurableOutbox Outbox(int maxAttempts = 3, int retryBaseDelaySeconds = 60) => new(Options.Create(new GatewayOptions
    {
        OutboxPath = Repo.TempDirectory(),
        MaxDeliveryAttempts = maxAttempts,
        RetryBaseDelaySeconds = retryBaseDelaySeconds,
        RetryMaxDelaySeconds = 300,
        MinimumFreeDiskSpaceBytes = 0,
    }));

    private static HealthcareEvent Event(string id) => new(id, "t1", "H1", "gw1", "HL7", "ADT", "MSH|^~\\&|EPIC",
        new HealthcareEventMetadata("EPIC", "ACME", "GW", "H1", "ADT^A01", id, "P", "2.5", "127.0.0.1:5000"), DateTimeOffset.UtcNow);

    [Fact]
    public async Task AnEventIdIsQueuedOnlyOnceWhetherPendingOrSent()
    {
        var outbox = Outbox();
        Assert.True(await outbox.TryEnqueueAsync(Event("e1"), default));
        // A second enqueue of the same id is refused while the first is pending, and still refused
        // after it is sent, so a sent record must outlive delivery.
        Assert.False(await outbox.TryEnqueueAsync(Event("e1"), default));

        await outbox.ReleaseAsync(Assert.Single(outbox.ClaimReady(10)), delivered: true, string.Empty, default);

        Assert.False(await outbox.TryEnqueueAsync(Event("e1"), default));
        Assert.Equal(0, outbox.PendingCount);
    }

    [Fact]
    public async Task ClaimedEventsAreSkippedAndFailedOnesWaitForTheirRetryDelay()
    {
        var outbox = Outbox();
        await outbox.TryEnqueueAsync(Event("e1"), default);
        await outbox.TryEnqueueAsync(Event("e2"), default);
        var claims = outbox.ClaimReady(10);
        Assert.Equal(2, claims.Count);
        Assert.Empty(outbox.ClaimReady(10));

        // After the first failure the attempt count is 1 of 3, so the event stays pending rather
        // than failing. PendingCount of 2 counts both the still-claimed e2 and the waiting e1.
        var failed = await outbox.ReleaseAsync(claims[0], delivered: false, "HTTP 503", default);

        Assert.Equal(new OutboxReleaseResult(claims[0].Id, 1, Failed: false), failed);
        Assert.Empty(outbox.ClaimReady(10));
        Assert.Equal(2, outbox.PendingCount);
    }

    [Fact]
    public async Task AnEventMovesToFailedWhenItsAttemptsAreUsedUp()
    {
        // Two attempts with no retry delay: the second failure reaches the limit and moves the
        // event, plus a retry file holding the last error, into FailedPath.
        var outbox = Outbox(maxAttempts: 2, retryBaseDelaySeconds: 0);
        await outbox.TryEnqueueAsync(Event("e1"), default);

        await outbox.ReleaseAsync(Assert.Single(outbox.ClaimReady(10)), delivered: false, "first", default);
        var last = await outbox.ReleaseAsync(Assert.Single(outbox.ClaimReady(10)), delivered: false, "second", default);

        Assert.Equal(new OutboxReleaseResult("e1", 2, Failed: true), last);
        Assert.True(File.Exists(Path.Combine(outbox.FailedPath, "e1.json")));
        Assert.Contains("\"lastError\":\"second\"", File.ReadAllText(Path.Combine(outbox.FailedPath, "e1.retry.json")));
        Assert.Equal(0, outbox.PendingCount);
    }

    [Fact]
    public async Task AClaimLeftByAStoppedWorkerIsTakenOverOnceExpired()
    {
        var outbox = Outbox();
        await outbox.TryEnqueueAsync(Event("e1"), default);
        Assert.Single(outbox.ClaimReady(10));
        // Backdating the claim file's write time by 16 minutes is enough for ClaimReady to treat
        // it as expired and hand the event out again.
        File.SetLastWriteTimeUtc(Path.Combine(outbox.PendingPath, "e1.claim"), DateTime.UtcNow.AddMinutes(-16));

        Assert.Equal("e1", Assert.Single(outbox.ClaimReady(10)).Id);
    }

    [Fact]
    public void AShorterActivityHoldNeverCutsALongerOne()
    {
        var backoff = new ActivityDeliveryBackoff();
        // The hold keeps whichever end is later, so the 1-second call leaves the 30-second hold in
        // place.
        backoff.HoldFor(TimeSpan.FromSeconds(30));
        backoff.HoldFor(TimeSpan.FromSeconds(1));

        Assert.True(backoff.Remaining > TimeSpan.FromSeconds(25));
        // A 429 response counts as transient and is retried, while 401 does not.
        Assert.True(new CloudActivitySendResult(false, System.Net.HttpStatusCode.TooManyRequests, null).IsTransient);
        Assert.False(new CloudActivitySendResult(false, System.Net.HttpStatusCode.Unauthorized, null).IsTransient);
    }
}
