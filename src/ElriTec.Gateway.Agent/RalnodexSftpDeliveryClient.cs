/*
 * Delivers an event to an SFTP server by running the blocking SSH.NET upload on the thread pool.
 * Upload connects with password or key authentication, accepting the host only if its SHA-256
 * fingerprint equals the configured one. It then takes the directory from the highest-priority
 * matching route, or the quarantine or inbound path, creates missing directories, and returns
 * early when the target file already exists. Content is written under a temporary name and renamed
 * into place, and any leftover temporary file is removed. File names and hospital folders are
 * sanitized, and destination paths must be absolute without dot segments.
 */
using System.Security.Cryptography;
using System.Text;
using ElriTec.Shared;
using Microsoft.Extensions.Options;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ElriTec.Gateway.Agent;

/// <summary>SFTP destination for the RALNODEX transport service.</summary>
public sealed class RalnodexSftpDeliveryClient : EventDeliveryClient
{
    private readonly IOptions<GatewayOptions> options;

    public RalnodexSftpDeliveryClient(IOptions<GatewayOptions> options) => this.options = options;

    public string Name => "RALNODEX-SFTP";

    public Task<bool> TrySendAsync(HealthcareEvent healthcareEvent, CancellationToken cancellationToken)
    {
        // SSH.NET is synchronous. Isolate the blocking client from the caller.
        var destination = options.Value.RalnodexSftp;
        // The token passed to Task.Run only stops work that has not started; inside Upload it is
        // checked between steps, not during connect or transfer.
        return Task.Run(
            () => Upload(destination, healthcareEvent, cancellationToken),
            cancellationToken);
    }

    private static bool Upload(
        RalnodexSftpDeliveryOptions destination,
        HealthcareEvent healthcareEvent,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var client = CreateClient(destination);
        // The handler has to be attached before Connect because the host key arrives during the
        // handshake; setting CanTrust false makes SSH.NET refuse the connection.
        client.HostKeyReceived += (_, args) =>
        {
            // OpenSSH SHA256 fingerprints are base64 of the raw server key hash.
            var fingerprint = Convert.ToBase64String(SHA256.HashData(args.HostKey));
            // Padding is dropped on both sides, so an OpenSSH-style "SHA256:..." value without '='
            // matches the padded base64 computed here.
            args.CanTrust = FixedTimeEquals(NormalizeFingerprint(destination.HostKeySha256), fingerprint);
        };
        client.Connect();
        cancellationToken.ThrowIfCancellationRequested();
        var directory = ResolveDestinationPath(destination, healthcareEvent);
        EnsureRemoteDirectory(client, directory);
        var fileName = BuildRemoteFileName(healthcareEvent);
        var finalPath = CombineRemote(directory, fileName);
        // The name depends only on tenant, hospital and event id, so an existing file is treated
        // as an earlier delivery and reported as success without rewriting it.
        if (client.Exists(finalPath))
        {
            return true;
        }

        // A fresh suffix per attempt keeps concurrent or retried uploads of the same event from
        // sharing a temporary file.
        var temporaryPath = $"{finalPath}.uploading-{Guid.NewGuid():N}";
        try
        {
            using var payload = new MemoryStream(PayloadBytes(healthcareEvent), writable: false);
            client.UploadFile(payload, temporaryPath, canOverride: false);
            cancellationToken.ThrowIfCancellationRequested();
            // The rename only runs after the full upload and a cancellation check, so the final
            // name never refers to partial content from this method.
            client.RenameFile(temporaryPath, finalPath);
            return true;
        }
        finally
        {
            // After a successful rename the temporary name is gone, so this only removes partial
            // uploads from failed or cancelled attempts; it is skipped when the connection has
            // dropped.
            if (client.IsConnected && client.Exists(temporaryPath))
            {
                client.DeleteFile(temporaryPath);
            }
        }
    }

    /// <summary>
    /// A non-blank PrivateKeyPath selects key authentication, with the passphrase used only when
    /// set; otherwise Password is used.
    /// </summary>
    private static SftpClient CreateClient(RalnodexSftpDeliveryOptions destination) =>
        string.IsNullOrWhiteSpace(destination.PrivateKeyPath)
            ? new SftpClient(destination.Host, destination.Port, destination.Username, destination.Password)
            : new SftpClient(
                destination.Host,
                destination.Port,
                destination.Username,
                string.IsNullOrWhiteSpace(destination.PrivateKeyPassphrase)
                    ? new PrivateKeyFile(destination.PrivateKeyPath)
                    : new PrivateKeyFile(destination.PrivateKeyPath, destination.PrivateKeyPassphrase));

    public static string BuildRemoteFileName(HealthcareEvent healthcareEvent)
    {
        var extension = Path.GetExtension(healthcareEvent.Metadata.FileName);
        // The file's extension is kept only if present and at most 12 characters including the
        // dot; otherwise SourceType picks .x12, .hl7 or .dat.
        if (string.IsNullOrWhiteSpace(extension) || extension.Length > 12)
        {
            extension = healthcareEvent.SourceType.Equals("X12", StringComparison.OrdinalIgnoreCase) ? ".x12"
                : healthcareEvent.SourceType.Equals("HL7", StringComparison.OrdinalIgnoreCase) ? ".hl7"
                : ".dat";
        }

        // Example: tenant "t 1", hospital "H/2", event "e.3" and file "in.HL7" give
        // "t-1-H-2-e-3.hl7".
        return $"{Safe(healthcareEvent.TenantId)}-{Safe(healthcareEvent.HospitalId)}-{Safe(healthcareEvent.EventId)}{extension.ToLowerInvariant()}";
    }

    /// <summary>
    /// Payloads marked base64 are decoded to their original bytes; all others are sent as UTF-8
    /// text.
    /// </summary>
    public static byte[] PayloadBytes(HealthcareEvent healthcareEvent) =>
        string.Equals(healthcareEvent.Metadata.PayloadEncoding, "base64", StringComparison.OrdinalIgnoreCase)
            ? Convert.FromBase64String(healthcareEvent.Payload)
            : Encoding.UTF8.GetBytes(healthcareEvent.Payload);

    public static string ResolveDestinationPath(
        RalnodexSftpDeliveryOptions destination,
        HealthcareEvent healthcareEvent)
    {
        // Highest Priority wins and ties go to the first name in case-insensitive order, so
        // configuration order does not decide between equal priorities.
        var match = destination.Routes
            .OrderByDescending(candidate => candidate.Priority)
            .ThenBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(candidate => Matches(candidate, healthcareEvent));
        // Unmatched events go to QuarantinePath when QuarantineUnmatched is set, else to
        // InboundPath; whichever path is chosen is validated.
        var directory = NormalizeRemotePath(match is not null
            ? match.DestinationPath
            : (destination.QuarantineUnmatched ? destination.QuarantinePath : destination.InboundPath));
        if (!destination.HospitalScopedPaths)
        {
            return directory;
        }

        var hospitalFolder = Safe(healthcareEvent.HospitalId);
        // Safe trims and otherwise maps every character to one, so only an empty or
        // whitespace-only HospitalId is blank here.
        if (string.IsNullOrWhiteSpace(hospitalFolder))
        {
            throw new InvalidDataException("HospitalId is required when RALNODEX SFTP hospital-scoped paths are enabled.");
        }

        return NormalizeRemotePath($"{directory}/{hospitalFolder}");
    }

    private static bool Matches(RalnodexSftpRouteOptions route, HealthcareEvent healthcareEvent)
    {
        var extension = Path.GetExtension(healthcareEvent.Metadata.FileName);
        // Gathers transaction set codes from all functional groups; without X12 metadata the set
        // is empty, so a route that lists X12 sets cannot match.
        var incomingTransactions = healthcareEvent.Metadata.X12?.FunctionalGroups
            .SelectMany(group => group.TransactionSets)
            .Select(transaction => transaction.IdentifierCode)
            .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        // Every criterion must hold; an empty list in the route accepts any value, and X12 sets
        // need just one overlap.
        return MatchesOne(route.PayloadTypes, healthcareEvent.SourceType)
            && MatchesOne(route.EventTypes, healthcareEvent.EventType)
            && MatchesOne(route.FileExtensions, extension)
            && MatchesOne(route.ListenerNames, healthcareEvent.Metadata.ListenerName)
            && (route.X12TransactionSets.Count == 0 || route.X12TransactionSets.Any(incomingTransactions.Contains));
    }

    private static bool MatchesOne(IReadOnlyCollection<string> allowed, string actual) =>
        allowed.Count == 0 || allowed.Contains(actual ?? string.Empty, StringComparer.OrdinalIgnoreCase);

    private static void EnsureRemoteDirectory(SftpClient client, string path)
    {
        var current = string.Empty;
        // Builds the path one level at a time from the root, creating each missing level: "/a/b"
        // checks "/a" and then "/a/b".
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current += "/" + segment;
            if (!client.Exists(current))
            {
                client.CreateDirectory(current);
            }
        }
    }

    private static string CombineRemote(string directory, string fileName) =>
        directory.TrimEnd('/') + "/" + fileName;

    public static string NormalizeRemotePath(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Rejects relative paths, the bare root and any "." or ".." segment; repeated slashes
        // collapse, so "/in//hl7/" becomes "/in/hl7".
        if (!path.StartsWith('/') || segments.Length == 0
            || segments.Any(segment => segment is "." or ".."))
        {
            throw new InvalidDataException("RALNODEX SFTP destination paths must be absolute and cannot traverse directories.");
        }

        return "/" + string.Join('/', segments);
    }

    /// <summary>
    /// After trimming, letters, digits, '-' and '_' are kept and every other character becomes '-',
    /// so the length is unchanged.
    /// </summary>
    private static string Safe(string value) => string.Concat(value.Trim()
        .Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '-'));

    /// <summary>
    /// Accepts the fingerprint with or without an "SHA256:" prefix and trailing padding.
    /// </summary>
    private static string NormalizeFingerprint(string value) => value.Trim()
        .Replace("SHA256:", string.Empty, StringComparison.OrdinalIgnoreCase)
        .TrimEnd('=');

    private static bool FixedTimeEquals(string expected, string actual)
    {
        var expectedBytes = Encoding.ASCII.GetBytes(expected.TrimEnd('='));
        var actualBytes = Encoding.ASCII.GetBytes(actual.TrimEnd('='));
        // Lengths are compared first because FixedTimeEquals needs equal-length inputs; the
        // content comparison then takes the same time wherever the bytes differ.
        return expectedBytes.Length == actualBytes.Length
            && CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }
}
