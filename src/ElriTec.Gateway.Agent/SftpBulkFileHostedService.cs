using System.IO.Enumeration;
using Microsoft.Extensions.Options;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Polls each enabled SFTP folder every PollIntervalSeconds. A file matching FilePatterns that has
/// been unchanged for StableFileSeconds moves to processing, becomes events (HL7 messages, X12
/// interchanges or one CustomData event), and moves to archive once they are queued; a file that
/// breaks a rule moves to error and queues nothing. Only a server whose host key matches
/// HostKeySha256 is read.
/// </summary>
public sealed class SftpBulkFileHostedService(
    IOptions<GatewayOptions> options,
    GatewayEventFactory eventFactory,
    DurableOutbox outbox,
    DurableActivityOutbox activityOutbox,
    ILogger<SftpBulkFileHostedService> logger) : BackgroundService
{
    /// <summary>
    /// Each enabled listener runs its own polling loop, and the service ends only when every loop
    /// has ended. With no enabled listener it completes at once.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => Task.WhenAll(options.Value.SftpBulkFileListeners.Where(listener => listener.Enabled).Select(listener => PollAsync(listener, stoppingToken)));

    private async Task PollAsync(SftpBulkFileListenerOptions listener, CancellationToken stoppingToken)
    {
        logger.LogInformation("SFTP bulk-file interface {Listener} polls {Host}:{Port}{InboundPath} every {PollIntervalSeconds} s",
            listener.Name, listener.Host, listener.Port, listener.InboundPath, listener.PollIntervalSeconds);
        // A failed poll is logged and retried after the normal interval. Cancellation is not
        // caught, so stopping the service ends the loop, including during the delay.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(listener, stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogError(exception, "SFTP bulk-file interface {Listener} could not poll {Host}:{Port}", listener.Name, listener.Host, listener.Port);
            }

            await Task.Delay(TimeSpan.FromSeconds(listener.PollIntervalSeconds), stoppingToken);
        }
    }

    private async Task PollOnceAsync(SftpBulkFileListenerOptions listener, CancellationToken cancellationToken)
    {
        // A key file is used whenever PrivateKeyPath is set, and the password only when it is
        // blank.
        using var client = string.IsNullOrWhiteSpace(listener.PrivateKeyPath)
            ? new SftpClient(listener.Host, listener.Port, listener.Username, listener.Password)
            : new SftpClient(listener.Host, listener.Port, listener.Username, string.IsNullOrWhiteSpace(listener.PrivateKeyPassphrase)
                ? new PrivateKeyFile(listener.PrivateKeyPath)
                : new PrivateKeyFile(listener.PrivateKeyPath, listener.PrivateKeyPassphrase));
        // Connect throws unless the pinned fingerprint matches, so nothing is read from another server.
        client.HostKeyReceived += (_, args) => args.CanTrust = SftpHostKeyPolicy.Matches(listener.HostKeySha256, args.HostKey);
        await client.ConnectAsync(cancellationToken);
        // A file written within the last StableFileSeconds may still be uploading, so it waits for
        // a later poll. With 30 s, a poll at 12:00:30 takes only files last written at or before
        // 12:00:00.
        var stableBefore = DateTime.UtcNow.AddSeconds(-listener.StableFileSeconds);
        // No patterns means every file matches. Patterns are trimmed and matched
        // case-insensitively with * and ? wildcards.
        var patterns = listener.FilePatterns.Count == 0 ? ["*"] : listener.FilePatterns;
        // The listing is completed before any file is moved out of the inbound folder.
        var files = new List<ISftpFile>();
        await foreach (var file in client.ListDirectoryAsync(listener.InboundPath, cancellationToken))
        {
            if (file.IsRegularFile && file.LastWriteTimeUtc <= stableBefore
                && patterns.Any(pattern => FileSystemName.MatchesSimpleExpression(pattern.Trim(), file.Name, ignoreCase: true)))
            {
                files.Add(file);
            }
        }

        // Oldest first, so events are queued in the order the files were written.
        foreach (var file in files.OrderBy(file => file.LastWriteTimeUtc))
        {
            await ProcessFileAsync(client, listener, file, cancellationToken);
        }
    }

    private async Task ProcessFileAsync(SftpClient client, SftpBulkFileListenerOptions listener, ISftpFile file, CancellationToken cancellationToken)
    {
        // An oversized file goes to error without being read.
        if (file.Length > listener.MaxFileBytes)
        {
            await MoveAsync(client, file.FullName, listener.ErrorPath, file.Name, cancellationToken);
            logger.LogWarning("SFTP file {FileName} on {Listener} is {Length} bytes, over the {MaxFileBytes}-byte limit; moved to {ErrorPath}",
                file.Name, listener.Name, file.Length, listener.MaxFileBytes, listener.ErrorPath);
            return;
        }

        // Only inbound is listed, so once the file is in processing a later poll does not pick it
        // up again.
        var processingPath = await MoveAsync(client, file.FullName, listener.ProcessingPath, file.Name, cancellationToken);
        // The whole file is held in memory. Its size was checked against MaxFileBytes when it was
        // listed.
        using var content = new MemoryStream();
        await using (var stream = await client.OpenAsync(processingPath, FileMode.Open, FileAccess.Read, cancellationToken))
        {
            await stream.CopyToAsync(content, cancellationToken);
        }

        var remoteEndpoint = $"sftp://{listener.Host}:{listener.Port}{listener.InboundPath.TrimEnd('/')}/{file.Name}";
        IReadOnlyList<HealthcareEvent> healthcareEvents;
        try
        {
            healthcareEvents = eventFactory.Create(listener, content.ToArray(), remoteEndpoint, file.Name);
        }
        catch (InvalidDataException exception)
        {
            await MoveAsync(client, processingPath, listener.ErrorPath, file.Name, cancellationToken);
            logger.LogWarning(exception, "Rejected SFTP file {FileName} on {Listener}; moved to {ErrorPath}", file.Name, listener.Name, listener.ErrorPath);
            return;
        }

        try
        {
            foreach (var healthcareEvent in healthcareEvents)
            {
                // A refused enqueue counts as a duplicate. It is recorded as non-billable
                // activity, and the file is still archived.
                if (!await outbox.TryEnqueueAsync(healthcareEvent, cancellationToken))
                {
                    await activityOutbox.RecordAsync(healthcareEvent, "duplicate", billable: false, cancellationToken);
                }
            }
        }
        catch (GatewayStorageUnavailableException exception)
        {
            // The file goes back to inbound and is read again on a later poll; events already
            // queued from it are then recognized as duplicates.
            await MoveAsync(client, processingPath, listener.InboundPath, file.Name, cancellationToken);
            logger.LogError(exception, "SFTP file {FileName} on {Listener} left in inbound because durable storage is unavailable", file.Name, listener.Name);
            return;
        }

        // The file is archived only after every event is queued or recorded as a duplicate.
        await MoveAsync(client, processingPath, listener.ArchivePath, file.Name, cancellationToken);
        logger.LogInformation("Queued {EventCount} event(s) from SFTP file {FileName} on {Listener}: {EventIds}",
            healthcareEvents.Count, file.Name, listener.Name, string.Join(",", healthcareEvents.Select(healthcareEvent => healthcareEvent.EventId)));
    }

    /// <summary>
    /// Moves a file into a folder under its own name, or under a timestamped name when that name is
    /// already taken there.
    /// </summary>
    private static async Task<string> MoveAsync(SftpClient client, string sourcePath, string folder, string fileName, CancellationToken cancellationToken)
    {
        var targetPath = $"{folder.TrimEnd('/')}/{fileName}";
        if (client.Exists(targetPath))
        {
            // Gives a 17-digit UTC stamp to the millisecond, e.g. yyyyMMddHHmmssfff-a.hl7, so an
            // earlier file of the same name is never overwritten.
            targetPath = $"{folder.TrimEnd('/')}/{DateTime.UtcNow:yyyyMMddHHmmssfff}-{fileName}";
        }

        await client.RenameFileAsync(sourcePath, targetPath, cancellationToken);
        return targetPath;
    }
}
