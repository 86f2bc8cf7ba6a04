using System.Text.Json;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Raised when an item cannot be stored durably (disk below the free-space floor, or the write
/// failed); the intake answers so that the sender keeps the message and retries.
/// </summary>
public sealed class GatewayStorageUnavailableException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>
/// One item claimed for delivery. The claim is a "{id}.claim" file beside the item in pending, so
/// another worker skips it until it is released or expires after ProcessingClaimTimeoutMinutes.
/// </summary>
public sealed record OutboxClaim<T>(string Id, T Item, RetryState Retry);

/// <summary>
/// A folder queue of JSON files: pending/{id}.json waits for delivery, with a {id}.retry.json
/// companion once an attempt failed; delivered items move to sent, and items that used up their
/// attempts move to failed.
/// </summary>
public abstract class DurableFileQueue<T>
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Func<GatewayOptions, int> maxAttempts;

    protected DurableFileQueue(IOptions<GatewayOptions> options, string root, Func<GatewayOptions, int> maxAttempts)
    {
        Options = options;
        this.maxAttempts = maxAttempts;
        PendingPath = Path.Combine(root, "pending");
        SentPath = Path.Combine(root, "sent");
        FailedPath = Path.Combine(root, "failed");
    }

    protected IOptions<GatewayOptions> Options { get; }

    public string PendingPath { get; }
    public string SentPath { get; }
    public string FailedPath { get; }

    public int PendingCount => Directory.Exists(PendingPath) ? OutboxFileEnumeration.EnumerateEvents(PendingPath).Count() : 0;

    /// <summary>
    /// Writes the item under a temporary name, flushes it to disk and renames it into pending.
    /// Returns false when an item with this id is already pending, sent or failed.
    /// </summary>
    protected async Task<bool> WriteIfNewAsync(string id, T item, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(PendingPath);
        var fileName = id + ".json";
        var finalPath = Path.Combine(PendingPath, fileName);
        if (File.Exists(finalPath) || File.Exists(Path.Combine(SentPath, fileName)) || File.Exists(Path.Combine(FailedPath, fileName)))
        {
            return false;
        }

        var temporaryPath = Path.Combine(PendingPath, $"{id}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, item, JsonOptions, cancellationToken);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, finalPath, overwrite: false);
            return true;
        }
        catch (IOException) when (File.Exists(finalPath))
        {
            // Another connection stored the same id between the check and the rename.
            return false;
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Claims up to maxItems pending items, oldest first, whose retry delay has passed.
    /// </summary>
    public IReadOnlyList<OutboxClaim<T>> ClaimReady(int maxItems)
    {
        var claims = new List<OutboxClaim<T>>();
        if (!Directory.Exists(PendingPath))
        {
            return claims;
        }

        foreach (var path in OutboxFileEnumeration.EnumerateEvents(PendingPath).OrderBy(File.GetLastWriteTimeUtc))
        {
            var id = Path.GetFileNameWithoutExtension(path);
            var retry = ReadRetryState(Path.Combine(PendingPath, id + ".retry.json"));
            if (retry.LastAttemptUtc + RetryDelay(retry.Attempts) > DateTimeOffset.UtcNow || !TryClaim(id))
            {
                continue;
            }

            try
            {
                var item = JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), JsonOptions)
                    ?? throw new JsonException("Outbox file is empty.");
                claims.Add(new OutboxClaim<T>(id, item, retry));
            }
            catch (Exception exception) when (exception is JsonException or FileNotFoundException)
            {
                // A file that no longer exists was delivered by another worker; an unreadable one
                // is set aside in failed so it cannot block the queue.
                if (File.Exists(path))
                {
                    MoveTo(FailedPath, id);
                }

                File.Delete(ClaimPath(id));
                continue;
            }

            if (claims.Count >= maxItems)
            {
                break;
            }
        }

        return claims;
    }

    /// <summary>
    /// Moves a delivered item to sent, or counts a failed attempt: the item waits for its next
    /// retry, or moves to failed once MaxDeliveryAttempts is reached. The claim is released either
    /// way.
    /// </summary>
    public async Task<OutboxReleaseResult> ReleaseAsync(OutboxClaim<T> claim, bool delivered, string error, CancellationToken cancellationToken)
    {
        var attempts = claim.Retry.Attempts + 1;
        var retryPath = Path.Combine(PendingPath, claim.Id + ".retry.json");
        try
        {
            if (delivered)
            {
                MoveTo(SentPath, claim.Id);
                File.SetLastWriteTimeUtc(Path.Combine(SentPath, claim.Id + ".json"), DateTime.UtcNow);
                File.Delete(retryPath);
                return new OutboxReleaseResult(claim.Id, attempts, Failed: false);
            }

            var state = new RetryState(attempts, error, DateTimeOffset.UtcNow);
            var temporaryPath = retryPath + ".tmp";
            await File.WriteAllBytesAsync(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions), cancellationToken);
            File.Move(temporaryPath, retryPath, overwrite: true);
            if (attempts < maxAttempts(Options.Value))
            {
                return new OutboxReleaseResult(claim.Id, attempts, Failed: false);
            }

            MoveTo(FailedPath, claim.Id);
            File.Move(retryPath, Path.Combine(FailedPath, claim.Id + ".retry.json"), overwrite: true);
            return new OutboxReleaseResult(claim.Id, attempts, Failed: true);
        }
        finally
        {
            File.Delete(ClaimPath(claim.Id));
        }
    }

    /// <summary>
    /// Deletes sent items whose send time (their last write time) is before the cutoff.
    /// </summary>
    public Task<int> DeleteSentOlderThanAsync(DateTimeOffset cutoff, CancellationToken cancellationToken)
    {
        var deleted = 0;
        if (Directory.Exists(SentPath))
        {
            foreach (var path in Directory.EnumerateFiles(SentPath, "*.json"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (File.GetLastWriteTimeUtc(path) < cutoff.UtcDateTime)
                {
                    File.Delete(path);
                    deleted++;
                }
            }
        }

        return Task.FromResult(deleted);
    }

    /// <summary>
    /// The delay grows from RetryBaseDelaySeconds, doubling per failed attempt, up to
    /// RetryMaxDelaySeconds; for example 5, 10, 20 ... 300 seconds.
    /// </summary>
    private TimeSpan RetryDelay(int attempts)
    {
        var gateway = Options.Value;
        var seconds = attempts <= 0 ? 0 : gateway.RetryBaseDelaySeconds * Math.Pow(2, Math.Min(attempts - 1, 30));
        return TimeSpan.FromSeconds(Math.Min(seconds, gateway.RetryMaxDelaySeconds));
    }

    private bool TryClaim(string id)
    {
        var claimPath = ClaimPath(id);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var claim = new FileStream(claimPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                return true;
            }
            catch (IOException) when (File.Exists(claimPath))
            {
                // A claim left by a worker that stopped is taken over once it has expired.
                if (File.GetLastWriteTimeUtc(claimPath) > DateTime.UtcNow.AddMinutes(-Options.Value.ProcessingClaimTimeoutMinutes))
                {
                    return false;
                }

                File.Delete(claimPath);
            }
        }

        return false;
    }

    private void MoveTo(string folder, string id)
    {
        Directory.CreateDirectory(folder);
        File.Move(Path.Combine(PendingPath, id + ".json"), Path.Combine(folder, id + ".json"), overwrite: true);
    }

    private string ClaimPath(string id) => Path.Combine(PendingPath, id + ".claim");

    private static RetryState ReadRetryState(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<RetryState>(File.ReadAllBytes(path), JsonOptions) ?? new RetryState() : new RetryState();
        }
        catch (JsonException)
        {
            return new RetryState();
        }
    }
}

/// <summary>
/// Raw healthcare events under OutboxPath, keyed by event id, waiting for the delivery client.
/// </summary>
public sealed class DurableOutbox(IOptions<GatewayOptions> options)
    : DurableFileQueue<HealthcareEvent>(options, options.Value.OutboxPath, gateway => gateway.MaxDeliveryAttempts)
{
    /// <summary>
    /// Stores the event before the sender is acknowledged. Returns false when the event id is
    /// already queued or sent, so a resent message is not delivered twice.
    /// </summary>
    public async Task<bool> TryEnqueueAsync(HealthcareEvent healthcareEvent, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(PendingPath);
            var freeBytes = new DriveInfo(Path.GetFullPath(PendingPath)).AvailableFreeSpace;
            if (freeBytes < Options.Value.MinimumFreeDiskSpaceBytes)
            {
                throw new GatewayStorageUnavailableException(
                    $"Outbox disk has {freeBytes} bytes free, below the {Options.Value.MinimumFreeDiskSpaceBytes}-byte minimum.");
            }

            return await WriteIfNewAsync(healthcareEvent.EventId, healthcareEvent, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new GatewayStorageUnavailableException("Gateway outbox could not store the event.", exception);
        }
    }
}

/// <summary>
/// Metadata-only activity records (no payload) under OutboxPath/activity, sent to the cloud in
/// batches.
/// </summary>
public sealed class DurableActivityOutbox(IOptions<GatewayOptions> options)
    : DurableFileQueue<GatewayEventActivity>(options, Path.Combine(options.Value.OutboxPath, "activity"), gateway => gateway.MaxActivityDeliveryAttempts)
{
    /// <summary>
    /// A record with the same ActivityId as one already stored is skipped, so repeating an event's
    /// status does not report it twice.
    /// </summary>
    public async Task EnqueueAsync(GatewayEventActivity activity, CancellationToken cancellationToken)
    {
        await WriteIfNewAsync((activity.ActivityId ?? Guid.NewGuid()).ToString("N"), activity, cancellationToken);
    }

    public Task RecordAsync(HealthcareEvent healthcareEvent, string status, bool billable, CancellationToken cancellationToken)
    {
        return EnqueueAsync(new GatewayEventActivity(
            healthcareEvent.EventId,
            healthcareEvent.TenantId,
            healthcareEvent.HospitalId,
            healthcareEvent.GatewayId,
            healthcareEvent.SourceType,
            healthcareEvent.EventType,
            healthcareEvent.Metadata,
            Options.Value.DeliveryMode,
            Options.Value.ServiceBusQueueOrTopicName,
            status,
            billable,
            DateTimeOffset.UtcNow,
            ActivityId: GatewayActivityIdentity.For(healthcareEvent.EventId, status)), cancellationToken);
    }
}
