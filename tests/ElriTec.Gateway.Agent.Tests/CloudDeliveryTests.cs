/*
 * Integration tests of the agent talking to the cloud over HTTP: event delivery and its headers,
 * retry back-off and the move to failed, activity batches that obey Retry-After, heartbeats,
 * update checks, entitlement, and cleanup by retention. xUnit builds a new instance per test, so
 * each test gets its own CloudStub and sets any faults or manifests before starting the agent.
 * Tests then send ADT messages over MLLP and inspect the stub's recorded requests (headers, body
 * and receivedAt) together with the outbox folders.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ElriTec.Gateway.Agent.Tests;

public sealed class CloudDeliveryTests : IAsyncLifetime
{
    private CloudStub _cloud = null!;

    public async Task InitializeAsync() => _cloud = await CloudStub.StartAsync();

    public Task DisposeAsync()
    {
        _cloud.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gaps between the stub's recorded arrival times measure the agent's delays.
    /// </summary>
    private static DateTimeOffset ReceivedAt(JsonNode? request) => DateTimeOffset.Parse((string)request!["receivedAt"]!);

    /// <summary>
    /// Waits for the adt-feed listener's start line so MLLP sends cannot race the listener; the
    /// returned port is that listener's.
    /// </summary>
    private async Task<(AgentProcess Agent, int Port)> StartAsync(Action<JsonObject>? adjust = null)
    {
        var port = Repo.FreePort();
        var settings = AgentProcess.CloudSettings(_cloud, port);
        adjust?.Invoke(settings);
        return (await AgentProcess.StartAsync(settings, "Gateway MLLP listener adt-feed started"), port);
    }

    [Fact]
    public async Task QueuedEventReachesTheCloudWithItsHeadersAndMovesToSent()
    {
        var (agent, port) = await StartAsync();
        // The deconstructed agent is disposed through a discard because a tuple deconstruction
        // cannot itself be a using declaration.
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("SEND-1"));

        var request = (await _cloud.WaitForRequestsAsync("/gateway/events"))[0]!;
        var eventId = (string)request["body"]!["eventId"]!;
        // The idempotency key equals the event id, so a repeated post of one event carries the
        // same key.
        Assert.Equal(("gw1", "axg_test_key", "t1", eventId), ((string)request["headers"]!["x-elritec-gateway-id"]!,
            (string)request["headers"]!["x-elritec-api-key"]!, (string)request["headers"]!["x-elritec-tenant-id"]!, (string)request["headers"]!["idempotency-key"]!));
        Assert.Equal(MllpClient.Adt("SEND-1"), (string)request["body"]!["payload"]!);
        // Success moves the event file, named after its id, from pending to sent.
        await Repo.EventuallyAsync(() => agent.Events("sent").Any(path => path.EndsWith(eventId + ".json")));
        Assert.Empty(agent.Events("pending"));
    }

    [Fact]
    public async Task FailingCloudKeepsTheEventQueuedAndRetriesWithGrowingDelaysUpToTheLimit()
    {
        await _cloud.FaultAsync("/gateway/events", 503);
        var (agent, port) = await StartAsync(settings => settings["MaxDeliveryAttempts"] = 3);
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("RETRY-1"));
        // After two failed attempts the event is still the only file in pending.
        await _cloud.WaitForRequestsAsync("/gateway/events", 2);
        Assert.Single(agent.Events("pending"));

        var attempts = await _cloud.WaitForRequestsAsync("/gateway/events", 3);
        // Retries wait RetryBaseDelaySeconds (1 s), then twice that.
        Assert.InRange((ReceivedAt(attempts[1]) - ReceivedAt(attempts[0])).TotalSeconds, 0.9, 5);
        Assert.InRange((ReceivedAt(attempts[2]) - ReceivedAt(attempts[1])).TotalSeconds, 1.9, 6);
        // The third failure reaches MaxDeliveryAttempts, so the event moves to failed with a
        // .retry.json recording 3 attempts.
        await Repo.EventuallyAsync(() => agent.Events("failed").Length == 1);
        Assert.Contains("\"attempts\":3", File.ReadAllText(Directory.GetFiles(Path.Combine(agent.OutboxPath, "failed"), "*.retry.json").Single()));
        // Waits 2.5 s to confirm that no fourth attempt follows the limit.
        await Task.Delay(2500);
        Assert.Equal(3, (await _cloud.RequestsAsync("/gateway/events")).Count);
    }

    [Fact]
    public async Task ActivityReachesTheCloudAndRetryAfterHoldsTheSenderBack()
    {
        // Only the first activity batch is answered 429 with Retry-After 3, so the second must
        // arrive at least about 3 s (2.9 s allowed) after the first.
        await _cloud.FaultAsync("/gateway/activity/batch", 429, times: 1, retryAfter: 3);
        var (agent, port) = await StartAsync();
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("ACT-1"));

        var batches = await _cloud.WaitForRequestsAsync("/gateway/activity/batch", 2);
        Assert.True((ReceivedAt(batches[1]) - ReceivedAt(batches[0])).TotalSeconds >= 2.9, "the second batch came before Retry-After elapsed");
        var activity = batches[1]!["body"]!["activities"]![0]!;
        // The retried batch still carries the activity for the message, marked sent and billable.
        Assert.Equal(("sent", true, "ACT-1"), ((string)activity["activityStatus"]!, (bool)activity["billable"]!, (string)activity["metadata"]!["messageControlId"]!));
    }

    [Fact]
    public async Task HeartbeatReportsListenersAndPendingCountOnItsInterval()
    {
        // Event delivery fails so the message stays pending and heartbeats can report
        // pendingOutboxCount 1.
        await _cloud.FaultAsync("/gateway/events", 503);
        var (agent, port) = await StartAsync(settings => settings["HeartbeatIntervalSeconds"] = 1);
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("BEAT-1"));

        // Polls until some heartbeat reports one pending event and then returns all heartbeats so
        // far; a null result keeps the polling going.
        var heartbeats = await Repo.EventuallyAsync(async () => await _cloud.RequestsAsync("/gateway/heartbeat") is var all
            && all.Any(beat => (int)beat!["body"]!["pendingOutboxCount"]! == 1) ? all : null);
        // With a 1 s interval, the first two heartbeats must be 0.9 to 4 s apart.
        Assert.InRange((ReceivedAt(heartbeats[1]) - ReceivedAt(heartbeats[0])).TotalSeconds, 0.9, 4);
        var listener = heartbeats[^1]!["body"]!["listeners"]![0]!;
        Assert.Equal(("adt-feed", port, "listening"), ((string)listener["name"]!, (int)listener["port"]!, (string)listener["status"]!));
    }

    [Fact]
    public async Task UpdateCheckLogsANewerVersion()
    {
        // With autoInstall off, the agent only logs the newer version; the placeholder hash never
        // matters because no download request may occur.
        await _cloud.SetManifestAsync(new { latestVersion = "9.9.9", downloadUri = $"{_cloud.BaseUrl}/packages/gateway.msi", sha256 = "00", required = false, releaseNotes = "notes", publishedAt = DateTimeOffset.UtcNow });
        var (agent, _) = await StartAsync(EnableUpdates(autoInstall: false));
        using var __ = agent;

        await agent.Process.WaitForOutputAsync("Gateway update 9.9.9 is available (running 1.0.0");
        Assert.Empty((await _cloud.RequestsAsync("/packages/gateway.msi")));
    }

    [Theory]
    [InlineData(true, "Verified gateway update 9.9.9 package")]
    [InlineData(false, "Refused gateway update 9.9.9: package SHA-256")]
    public async Task AutoInstallKeepsOnlyAPackageMatchingTheManifestHash(bool matching, string expected)
    {
        var package = Encoding.UTF8.GetBytes("gateway package 9.9.9");
        // The mismatching case hashes the package with an extra zero byte, so the manifest digest
        // differs from the bytes served.
        var sha256 = Convert.ToHexString(SHA256.HashData(matching ? package : [.. package, 0]));
        await _cloud.SetManifestAsync(new { latestVersion = "9.9.9", downloadUri = $"{_cloud.BaseUrl}/packages/gateway.msi", sha256, required = true, releaseNotes = "", publishedAt = DateTimeOffset.UtcNow },
            "gateway.msi", package);
        var (agent, _) = await StartAsync(EnableUpdates(autoInstall: true));
        using var __ = agent;

        await agent.Process.WaitForOutputAsync(expected);
        // Only a package whose SHA-256 matches the manifest is kept under the outbox's updates
        // folder.
        Assert.Equal(matching, File.Exists(Path.Combine(agent.OutboxPath, "updates", "gateway.msi")));
    }

    private Action<JsonObject> EnableUpdates(bool autoInstall) => settings =>
    {
        settings["EnableUpdateCheck"] = true;
        settings["AutoInstallUpdates"] = autoInstall;
        settings["UpdateCheckIntervalMinutes"] = 15;
        settings["UpdateManifestEndpoint"] = $"{_cloud.BaseUrl}/gateway/updates/latest";
    };

    [Fact]
    public async Task RefusedEntitlementIsLoggedAndMessagesKeepFlowing()
    {
        // The stub's fault for this path answers 200; the expected log line shows the agent reads
        // that answer as a refusal.
        await _cloud.FaultAsync("/gateway/entitlement", 200);
        var (agent, port) = await StartAsync();
        using var _ = agent;

        await _cloud.WaitForRequestsAsync("/gateway/entitlement");
        await agent.Process.WaitForOutputAsync("Gateway entitlement is not verified: the licence server refused the request.");
        // An MSA|AA acknowledgement and a later event post show a refused entitlement does not
        // stop intake or delivery.
        Assert.Contains("MSA|AA|LIC-1", await MllpClient.SendAsync(port, MllpClient.Adt("LIC-1")));
        await _cloud.WaitForRequestsAsync("/gateway/events");
    }

    [Fact]
    public async Task CleanupAndFileLoggerDropFilesPastTheirRetention()
    {
        var folder = Repo.TempDirectory();
        var sent = Directory.CreateDirectory(Path.Combine(folder, "outbox", "sent")).FullName;
        var logs = Directory.CreateDirectory(Path.Combine(folder, "logs")).FullName;
        // Ages are in days, and one extra hour puts each file strictly past its day count: sent
        // old.json (3 d) exceeds the 2-day sent retention and log 20200101 (10 d) exceeds 5 days,
        // while recent.json (0 d) and log 20200102 (1 d) remain.
        foreach (var (path, age) in new[] { (Path.Combine(sent, "old.json"), 3), (Path.Combine(sent, "recent.json"), 0), (Path.Combine(logs, "gateway-20200101.log"), 10), (Path.Combine(logs, "gateway-20200102.log"), 1) })
        {
            File.WriteAllText(path, "{}");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-age).AddHours(-1));
        }

        var (agent, _) = await StartAsync(settings =>
        {
            settings["OutboxPath"] = Path.Combine(folder, "outbox");
            settings["LogPath"] = logs;
            settings["SentRetentionDays"] = 2;
            settings["LogRetentionDays"] = 5;
        });
        using var _ = agent;

        await Repo.EventuallyAsync(() => !File.Exists(Path.Combine(sent, "old.json")));
        Assert.True(File.Exists(Path.Combine(sent, "recent.json")));
        // Besides the surviving old log, the file logger has created today's gateway-yyyyMMdd.log,
        // which holds the listener start line.
        Assert.Equal(["gateway-20200102.log", $"gateway-{DateTime.UtcNow:yyyyMMdd}.log"], Directory.GetFiles(logs).Select(Path.GetFileName).Order());
        Assert.Contains("Gateway MLLP listener adt-feed started", File.ReadAllText(Path.Combine(logs, $"gateway-{DateTime.UtcNow:yyyyMMdd}.log")));
    }
}
