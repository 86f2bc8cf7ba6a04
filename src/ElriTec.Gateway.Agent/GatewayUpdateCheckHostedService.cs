using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// With EnableUpdateCheck, asks the cloud for the latest approved version every
/// UpdateCheckIntervalMinutes and logs a newer one. With AutoInstallUpdates the package is
/// downloaded and kept only when its SHA-256 equals the manifest's; on Windows the verified
/// package is then handed to the Windows Installer.
/// </summary>
public sealed class GatewayUpdateCheckHostedService(
    IOptions<GatewayOptions> options,
    CloudEventClient cloud,
    IHttpClientFactory httpClientFactory,
    ILogger<GatewayUpdateCheckHostedService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When checks are disabled the method returns once and never polls.
        if (!options.Value.EnableUpdateCheck)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "Gateway update check failed; it is retried on the next interval");
            }

            await Task.Delay(TimeSpan.FromMinutes(options.Value.UpdateCheckIntervalMinutes), stoppingToken);
        }
    }

    private async Task CheckAsync(CancellationToken cancellationToken)
    {
        var manifest = await cloud.GetUpdateManifestAsync(cancellationToken);
        var current = Version.Parse(GatewayHeartbeatHostedService.Version);
        // Versions compare by number, so 1.10.0 is newer than 1.9.0. A missing manifest or an
        // unparseable LatestVersion is logged as up to date.
        if (manifest is null || !Version.TryParse(manifest.LatestVersion, out var latest) || latest <= current)
        {
            logger.LogInformation("Gateway {CurrentVersion} is up to date", current);
            return;
        }

        logger.LogInformation("Gateway update {LatestVersion} is available (running {CurrentVersion}, required={Required}): {ReleaseNotes}",
            manifest.LatestVersion, current, manifest.Required, manifest.ReleaseNotes);
        if (!options.Value.AutoInstallUpdates)
        {
            return;
        }

        // The whole package is held in memory so its hash is checked before anything is written to
        // disk.
        var package = await httpClientFactory.CreateClient().GetByteArrayAsync(manifest.DownloadUri, cancellationToken);
        var actual = Convert.ToHexString(SHA256.HashData(package));
        // Trimmed and case-insensitive, so the manifest may give the hex digest in either case.
        if (!string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            logger.LogError("Refused gateway update {LatestVersion}: package SHA-256 {ActualSha256} does not match the manifest's {ExpectedSha256}",
                manifest.LatestVersion, actual, manifest.Sha256);
            return;
        }

        // A URL ending in "/" yields an empty name, so the versioned default name is used instead.
        var fileName = Path.GetFileName(new Uri(manifest.DownloadUri).LocalPath);
        var path = Path.Combine(options.Value.OutboxPath, "updates", string.IsNullOrWhiteSpace(fileName) ? $"elritec-gateway-{latest}.msi" : fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, package, cancellationToken);
        logger.LogInformation("Verified gateway update {LatestVersion} package at {PackagePath}", manifest.LatestVersion, path);
        if (OperatingSystem.IsWindows())
        {
            // Quiet install without restart; the process is not awaited. On other systems the
            // package is only saved.
            Process.Start("msiexec.exe", ["/i", path, "/qn", "/norestart"]);
        }
    }
}
