/*
 * Builds a zip diagnostics bundle from the Gateway configuration section and returns the bundle's
 * full path. The bundle holds a summary of host details with outbox and log counts, a copy of the
 * configuration with secrets masked, a readme, and the three most recently written gateway logs
 * run through PhiRedactor. With no output path, the file goes to the temp folder under a UTC
 * timestamp name. Any file already at the target path is deleted first and then created anew.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using ElriTec.Shared;
using Microsoft.Extensions.Configuration;

namespace ElriTec.Gateway.Agent;

public static class GatewayDiagnosticsExporter
{
    /// <summary>
    /// Web defaults give camelCase property names; indentation keeps the bundle readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static async Task<string> ExportAsync(IConfiguration configuration, string? outputPath, CancellationToken cancellationToken)
    {
        // A missing Gateway section falls back to default options, so an export still produces a
        // bundle.
        var gateway = configuration.GetSection("Gateway").Get<GatewayOptions>() ?? new GatewayOptions();
        // The name is stamped to the second, so two exports within the same second choose the same
        // file, and the second replaces the first.
        var targetPath = string.IsNullOrWhiteSpace(outputPath)
            ? Path.Combine(Path.GetTempPath(), $"elritec-gateway-diagnostics-{DateTime.UtcNow:yyyyMMddHHmmss}.zip")
            : Path.GetFullPath(outputPath);
        // GetDirectoryName returns null for a root path, so the current directory is created
        // instead, which is a no-op.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? Directory.GetCurrentDirectory());
        // The delete is needed because FileMode.CreateNew below throws if the file already exists.
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }

        await using var fileStream = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write);
        // The archive is disposed before the file stream, in reverse order of declaration, so the
        // zip's central directory is written while the stream is still open.
        using var archive = new ZipArchive(fileStream, ZipArchiveMode.Create);
        // Counts are taken at export time and reflect the folders as they are at that moment.
        await WriteEntryAsync(archive, "summary.json", JsonSerializer.Serialize(new
        {
            createdAtUtc = DateTimeOffset.UtcNow,
            machineName = Environment.MachineName,
            operatingSystem = Environment.OSVersion.ToString(),
            processArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            tenantId = gateway.TenantId,
            hospitalId = gateway.HospitalId,
            deploymentModel = gateway.DeploymentModel,
            facilities = gateway.Facilities,
            gatewayId = gateway.GatewayId,
            deliveryMode = gateway.DeliveryMode,
            listenerCount = gateway.Listeners.Count,
            outbox = CountOutbox(gateway.OutboxPath),
            logs = CountLogs(gateway.LogPath)
        }, JsonOptions), cancellationToken);
        await WriteEntryAsync(archive, "configuration.redacted.json", JsonSerializer.Serialize(RedactedGateway(gateway), JsonOptions), cancellationToken);
        await WriteEntryAsync(archive, "readme.txt", "Elritec Gateway diagnostics bundle\n\nThis bundle intentionally excludes raw HL7 payload files and gateway secrets.\nShare it with ElriTec support for connectivity, listener, queue, update, and service triage.", cancellationToken);

        // Each log is read fully into memory and redacted before it is written, so raw log text
        // never enters the archive.
        foreach (var logPath in RecentLogFiles(gateway.LogPath))
        {
            var content = await File.ReadAllTextAsync(logPath, cancellationToken);
            // Entries keep their original file names under a logs folder in the zip.
            await WriteEntryAsync(archive, "logs/" + Path.GetFileName(logPath), PhiRedactor.Redact(content), cancellationToken);
        }

        return targetPath;
    }

    /// <summary>
    /// Lists each option by hand, so an option added to GatewayOptions stays out of the bundle
    /// until it is added here. A secret that is set becomes "[REDACTED]" and a blank one becomes an
    /// empty string, which shows whether it is configured without revealing it. ApiKey is masked
    /// whether or not it is set. Thumbprints and the SFTP host key hash are copied as they are.
    /// </summary>
    private static object RedactedGateway(GatewayOptions gateway) => new
    {
        gateway.TenantId,
        gateway.HospitalId,
        gateway.DeploymentModel,
        gateway.Facilities,
        gateway.GatewayId,
        gateway.DeliveryMode,
        gateway.CloudEndpoint,
        gateway.CloudHeartbeatEndpoint,
        gateway.CloudActivityEndpoint,
        ApiKey = "[REDACTED]",
        ServiceBusConnectionString = string.IsNullOrWhiteSpace(gateway.ServiceBusConnectionString) ? string.Empty : "[REDACTED]",
        gateway.ServiceBusQueueOrTopicName,
        BlobArchiveContainerUrl = string.IsNullOrWhiteSpace(gateway.BlobArchiveContainerUrl) ? string.Empty : "[REDACTED]",
        gateway.BlobArchivePath,
        RalnodexSftp = new
        {
            gateway.RalnodexSftp.Enabled,
            gateway.RalnodexSftp.Host,
            gateway.RalnodexSftp.Port,
            gateway.RalnodexSftp.Username,
            Password = string.IsNullOrWhiteSpace(gateway.RalnodexSftp.Password) ? string.Empty : "[REDACTED]",
            PrivateKeyPath = string.IsNullOrWhiteSpace(gateway.RalnodexSftp.PrivateKeyPath) ? string.Empty : "[REDACTED]",
            PrivateKeyPassphrase = string.IsNullOrWhiteSpace(gateway.RalnodexSftp.PrivateKeyPassphrase) ? string.Empty : "[REDACTED]",
            gateway.RalnodexSftp.HostKeySha256,
            gateway.RalnodexSftp.InboundPath,
            gateway.RalnodexSftp.QuarantinePath,
            gateway.RalnodexSftp.QuarantineUnmatched,
            gateway.RalnodexSftp.HospitalScopedPaths,
            gateway.RalnodexSftp.Routes
        },
        gateway.OutboxPath,
        gateway.LogPath,
        gateway.LogRetentionDays,
        gateway.SendBatchSize,
        gateway.RetryBaseDelaySeconds,
        gateway.RetryMaxDelaySeconds,
        gateway.HeartbeatIntervalSeconds,
        gateway.SentRetentionDays,
        gateway.CleanupIntervalMinutes,
        gateway.EnableUpdateCheck,
        gateway.AutoInstallUpdates,
        gateway.UpdateManifestEndpoint,
        gateway.UpdateCheckIntervalMinutes,
        Listeners = gateway.Listeners.Select(listener => new
        {
            listener.Name,
            listener.HospitalId,
            listener.BindIp,
            listener.Port,
            listener.MaxConcurrentConnections,
            listener.IdleTimeoutSeconds,
            listener.MaxFrameBytes,
            listener.AllowedSenderIpRanges,
            listener.AllowedMessageTypes,
            listener.ExpectedSendingApplication,
            listener.ExpectedSendingFacility,
            listener.RequireTls,
            listener.ServerCertificateThumbprint,
            ServerCertificatePath = string.IsNullOrWhiteSpace(listener.ServerCertificatePath) ? string.Empty : "[REDACTED]",
            ServerCertificatePassword = string.IsNullOrWhiteSpace(listener.ServerCertificatePassword) ? string.Empty : "[REDACTED]",
            listener.RequireClientCertificate,
            listener.AllowedClientCertificateThumbprints
        }),
        ApiListeners = gateway.ApiListeners.Select(listener => new
        {
            listener.Name,
            listener.Enabled,
            listener.HospitalId,
            listener.BindIp,
            listener.Port,
            listener.Path,
            ApiKey = string.IsNullOrWhiteSpace(listener.ApiKey) ? string.Empty : "[REDACTED]",
            listener.AllowedSenderIpRanges,
            listener.PayloadType,
            listener.CustomEventType,
            listener.MaxRequestBytes,
            listener.AllowedMessageTypes,
            listener.ExpectedSendingApplication,
            listener.ExpectedSendingFacility,
            listener.RequireHttps,
            listener.ServerCertificateThumbprint,
            ServerCertificatePath = string.IsNullOrWhiteSpace(listener.ServerCertificatePath) ? string.Empty : "[REDACTED]",
            ServerCertificatePassword = string.IsNullOrWhiteSpace(listener.ServerCertificatePassword) ? string.Empty : "[REDACTED]"
        })
    };

    /// <summary>
    /// Counts events in the pending and sent subfolders with OutboxFileEnumeration; a missing
    /// folder counts as zero.
    /// </summary>
    private static object CountOutbox(string path) => new
    {
        path,
        exists = Directory.Exists(path),
        pending = CountOutboxEvents(Path.Combine(path, "pending")),
        sent = CountOutboxEvents(Path.Combine(path, "sent"))
    };

    private static object CountLogs(string path) => new
    {
        path,
        exists = Directory.Exists(path),
        files = CountFiles(path, "gateway-*.log")
    };

    /// <summary>
    /// Only the top folder is searched, because EnumerateFiles defaults to the top directory.
    /// </summary>
    private static int CountFiles(string path, string pattern) => Directory.Exists(path) ? Directory.EnumerateFiles(path, pattern).Count() : 0;
    private static int CountOutboxEvents(string path) => Directory.Exists(path) ? OutboxFileEnumeration.EnumerateEvents(path).Count() : 0;

    /// <summary>
    /// Orders log files by last write time in UTC, newest first, and keeps at most three; a missing
    /// folder yields none.
    /// </summary>
    private static IEnumerable<string> RecentLogFiles(string path) =>
        Directory.Exists(path) ? Directory.EnumerateFiles(path, "gateway-*.log").OrderByDescending(File.GetLastWriteTimeUtc).Take(3) : [];

    /// <summary>
    /// The writer and the entry stream are disposed before the method returns, which flushes the
    /// text into the entry. ZipArchive in Create mode allows only one open entry at a time, so the
    /// next entry cannot be created until this happens.
    /// </summary>
    private static async Task WriteEntryAsync(ZipArchive archive, string name, string content, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(name);
        await using var stream = entry.Open();
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(content.AsMemory(), cancellationToken);
    }
}
