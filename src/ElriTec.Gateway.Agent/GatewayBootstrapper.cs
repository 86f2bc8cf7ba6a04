/*
 * Builds a gateway configuration file from command-line flags. RunAsync parses the arguments into
 * a case-insensitive dictionary and reads every setting through the Required, Optional and typed
 * ...OrDefault helpers. The result is a GatewayOptions graph with exactly one MLLP listener, which
 * Validate checks against cross-field rules. Only after validation passes does it create the
 * output, outbox and log directories, write the options as indented JSON under a single root
 * property, and pass those paths to WindowsAclHardener. Secret values go through
 * SecretProtector.ProtectForLocalMachine as they are read, so Validate calls
 * SecretProtector.UnprotectIfNeeded before it inspects the blob URL or the SFTP password. Any
 * exception from parsing, reading or validating happens before any directory or file is created.
 */
using System.Text.Json;
using ElriTec.Shared;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Holds no mutable state; the only static field is the read-only serializer options, so each
/// RunAsync call depends only on its arguments, the file system and the clock.
/// </summary>
public static class GatewayBootstrapper
{
    /// <summary>
    /// Web defaults give camelCase property names, so the wrapper record below serializes as a
    /// top-level "gateway" object; WriteIndented spreads the JSON over multiple lines.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Puts the options under one root property, so the written file has the shape { "gateway": {
    /// ... } } rather than the bare options object.
    /// </summary>
    private sealed record GatewayConfigurationFile(
        GatewayOptions Gateway);

    /// <summary>
    /// Returns 1 when no flag was recognized, 0 after printing help and 0 after writing the file;
    /// bad or missing values surface as exceptions, not as exit codes. The cancellation token is
    /// used only by the file write.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, CancellationToken cancellationToken)
    {
        Dictionary<string, string> values = ParseArgs(args);
        // An empty dictionary also results from argument lists made only of positional words or of
        // --bootstrap, because ParseArgs drops those. Once ParseArgs returns, --help beats every
        // other flag, but a malformed flag elsewhere still makes ParseArgs throw first.
        if (values.ContainsKey("help") || values.Count == 0)
        {
            PrintUsage();
            // Example: no arguments gives usage and exit code 1, while "--help" alone gives usage
            // and exit code 0.
            return values.Count == 0 ? 1 : 0;
        }

        string deliveryMode = ValueOrDefault(values, "delivery-mode", "AzureServiceBus");
        // --cloud-url is the first required flag read, so it is reported before any other missing
        // one. The normalized base is reused for five derived endpoints: events, heartbeat,
        // activity, delivery-authorization and the default updates/latest manifest URL.
        string normalizedCloudUrl = GatewayCloudEndpointNormalizer.NormalizeBaseUrl(Required(values, "cloud-url"));
        // Read once so the gateway-level options and the single listener carry the same hospital
        // id, which Validate later hands to the listener policy.
        string hospitalId = Required(values, "hospital-id");
        string serviceBusConnectionString = Optional(values, "servicebus-connection-string") ?? string.Empty;
        // The credential summary exists only when a non-blank connection string was given;
        // otherwise the namespace host, key name and fingerprint below fall back to empty strings
        // and the update timestamp stays null.
        ServiceBusCredentialSummary? serviceBusCredential = string.IsNullOrWhiteSpace(serviceBusConnectionString)
            ? null
            : ServiceBusCredentialIntrospection.FromConnectionString(serviceBusConnectionString);

        // Property initializers run in order, so missing --tenant-id, --gateway-id or --api-key
        // are reported in that order. An unparsable number, boolean or URI throws here, before
        // Validate runs.
        GatewayOptions options = new()
        {
            DeploymentProfile = ValueOrDefault(values, "deployment-profile", "CustomerCloud"),
            TenantId = Required(values, "tenant-id"),
            HospitalId = hospitalId,
            GatewayId = Required(values, "gateway-id"),
            DeliveryMode = deliveryMode,
            ApiKey = SecretProtector.ProtectForLocalMachine(Required(values, "api-key")),
            ClientCertificateThumbprint = Optional(values, "client-certificate-thumbprint") ?? string.Empty,
            ClientCertificatePath = Optional(values, "client-certificate-path") ?? string.Empty,
            ClientCertificatePassword = SecretProtector.ProtectForLocalMachine(Optional(values, "client-certificate-password") ?? string.Empty),
            CloudEndpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(normalizedCloudUrl, "events"),
            CloudHeartbeatEndpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(normalizedCloudUrl, "heartbeat"),
            CloudActivityEndpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(normalizedCloudUrl, "activity"),
            CloudDeliveryAuthorizationEndpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(normalizedCloudUrl, "delivery-authorization"),
            ServiceBusConnectionString = SecretProtector.ProtectForLocalMachine(serviceBusConnectionString),
            ServiceBusNamespaceHost = serviceBusCredential?.NamespaceHost ?? string.Empty,
            ServiceBusSharedAccessKeyName = serviceBusCredential?.SharedAccessKeyName ?? string.Empty,
            ServiceBusCredentialFingerprint = serviceBusCredential?.Fingerprint ?? string.Empty,
            ServiceBusCredentialUpdatedAt = serviceBusCredential is null ? null : DateTimeOffset.UtcNow,
            ServiceBusQueueOrTopicName = Optional(values, "servicebus-queue-or-topic") ?? string.Empty,
            ServiceBusRoutingMode = ValueOrDefault(values, "servicebus-routing-mode", "SingleEntity"),
            ServiceBusHospitalQueueNameFormat = ValueOrDefault(values, "servicebus-hospital-queue-pattern", "{tenantId}-{hospitalId}-hl7-events"),
            ServiceBusTryTimeoutSeconds = IntValueOrDefault(values, "servicebus-try-timeout-seconds", 30),
            BlobArchiveContainerUrl = SecretProtector.ProtectForLocalMachine(Optional(values, "blob-archive-container-url") ?? string.Empty),
            BlobArchivePath = ValueOrDefault(values, "blob-archive-path", string.Empty),
            OutboxPath = ValueOrDefault(values, "outbox-path", DefaultOutboxPath()),
            LogPath = ValueOrDefault(values, "log-path", DefaultLogPath()),
            LogRetentionDays = IntValueOrDefault(values, "log-retention-days", 14),
            SendBatchSize = IntValueOrDefault(values, "send-batch-size", 100),
            DeliveryWorkerCount = IntValueOrDefault(values, "delivery-worker-count", 8),
            ActivityWorkerCount = IntValueOrDefault(values, "activity-worker-count", 2),
            ProcessingClaimTimeoutMinutes = IntValueOrDefault(values, "processing-claim-timeout-minutes", 15),
            RetryBaseDelaySeconds = IntValueOrDefault(values, "retry-base-delay-seconds", 5),
            RetryMaxDelaySeconds = IntValueOrDefault(values, "retry-max-delay-seconds", 300),
            MaxDeliveryAttempts = IntValueOrDefault(values, "max-delivery-attempts", 25),
            MaxActivityDeliveryAttempts = IntValueOrDefault(values, "max-activity-delivery-attempts", 25),
            HeartbeatIntervalSeconds = IntValueOrDefault(values, "heartbeat-interval-seconds", 30),
            SentRetentionDays = IntValueOrDefault(values, "sent-retention-days", 7),
            CleanupIntervalMinutes = IntValueOrDefault(values, "cleanup-interval-minutes", 60),
            EnableUpdateCheck = BoolValueOrDefault(values, "enable-update-check", false),
            AutoInstallUpdates = BoolValueOrDefault(values, "auto-install-updates", false),
            UpdateManifestEndpoint = UriValueOrDefault(values, "update-manifest-url", GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(normalizedCloudUrl, "updates/latest").ToString()),
            UpdateCheckIntervalMinutes = IntValueOrDefault(values, "update-check-interval-minutes", 360),
            RalnodexSftp = new RalnodexSftpDeliveryOptions
            {
                Enabled = BoolValueOrDefault(
                    values,
                    "ralnodex-sftp-enabled",
                    false),
                Host = Optional(values, "ralnodex-sftp-host") ?? string.Empty,
                Port = IntValueOrDefault(values, "ralnodex-sftp-port", 22),
                Username = Optional(values, "ralnodex-sftp-username") ?? string.Empty,
                Password = SecretProtector.ProtectForLocalMachine(
                    Optional(values, "ralnodex-sftp-password") ?? string.Empty),
                PrivateKeyPath = Optional(
                    values,
                    "ralnodex-sftp-private-key-path") ?? string.Empty,
                PrivateKeyPassphrase = SecretProtector.ProtectForLocalMachine(
                    Optional(values, "ralnodex-sftp-private-key-passphrase") ?? string.Empty),
                HostKeySha256 = Optional(values, "ralnodex-sftp-host-key-sha256") ?? string.Empty,
                InboundPath = ValueOrDefault(
                    values,
                    "ralnodex-sftp-inbound-path",
                    "/inbound"),
                QuarantinePath = ValueOrDefault(
                    values,
                    "ralnodex-sftp-quarantine-path",
                    "/quarantine"),
                QuarantineUnmatched = BoolValueOrDefault(
                    values,
                    "ralnodex-sftp-quarantine-unmatched",
                    false)
            },
            Listeners =
            [
                new GatewayListenerOptions
                {
                    // This is the only listener built, which is why Validate and the console
                    // output read Listeners[0]. List flags are split by ListValueOrDefault, so an
                    // unset --allowed-sender-ip-ranges becomes an empty list while message types
                    // default to ["ADT"]. --msh3 and --msh4 stay null, not empty, when absent.
                    Name = ValueOrDefault(values, "listener-name", "adt-feed"),
                    HospitalId = hospitalId,
                    BindIp = ValueOrDefault(values, "bind-ip", "0.0.0.0"),
                    Port = IntValueOrDefault(values, "port", 10141),
                    MaxConcurrentConnections = IntValueOrDefault(values, "max-concurrent-connections", 50),
                    IdleTimeoutSeconds = IntValueOrDefault(values, "idle-timeout-seconds", 120),
                    MaxFrameBytes = IntValueOrDefault(values, "max-frame-bytes", 262144),
                    AllowedSenderIpRanges = ListValueOrDefault(values, "allowed-sender-ip-ranges"),
                    AllowedMessageTypes = ListValueOrDefault(values, "allowed-message-types", "ADT"),
                    ExpectedSendingApplication = Optional(values, "msh3"),
                    ExpectedSendingFacility = Optional(values, "msh4")
                }
            ]
        };

        // Runs before any directory is created, so a rejected configuration leaves the file system
        // untouched.
        Validate(options);

        // A relative output path, including the default file name, is resolved against the current
        // working directory, not the executable's folder.
        string output = ValueOrDefault(values, "output", "appsettings.Production.json");
        // GetDirectoryName returns null for a root path, which is why directory creation is
        // guarded.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Neither path can be blank here, because ValueOrDefault substitutes the OS-specific
        // default for a missing or whitespace-only flag.
        Directory.CreateDirectory(options.OutboxPath);
        Directory.CreateDirectory(options.LogPath);

        GatewayConfigurationFile configuration = new(options);

        // Overwrites any existing file at the output path; cancellation can abort this write after
        // the directories already exist.
        await File.WriteAllTextAsync(
            output,
            JsonSerializer.Serialize(configuration, JsonOptions),
            cancellationToken).ConfigureAwait(false);

        // Runs after the write so that the output file and both directories exist when their paths
        // are handed over; the final true is passed through as given.
        WindowsAclHardener.HardenGatewayPaths(
            output,
            options.OutboxPath,
            options.LogPath,
            true);

        // Paths are printed fully resolved so relative --output, --outbox-path or --log-path
        // values show where they actually landed.
        Console.WriteLine($"Wrote gateway configuration: {Path.GetFullPath(output)}");
        Console.WriteLine($"Created durable outbox path: {Path.GetFullPath(options.OutboxPath)}");
        Console.WriteLine($"Created log path: {Path.GetFullPath(options.LogPath)}");
        Console.WriteLine($"MLLP listener: {options.Listeners[0].BindIp}:{options.Listeners[0].Port}");

        return 0;
    }

    /// <summary>
    /// Turns "--key value" pairs into a dictionary. Example: ["--bootstrap", "--tenant-id", "t1",
    /// "--PORT", "11000"] yields { tenant-id: t1, PORT: 11000 }, and the PORT entry is still found
    /// by the lookup "port".
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        // Keys compare case-insensitively. A repeated flag overwrites the earlier value through
        // the indexer, so the last occurrence wins.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

        for (int index = 0; index < args.Length; index++)
        {
            string current = args[index];

            // Tokens without the "--" prefix are skipped when they are not consumed as a value, so
            // stray positional words are ignored silently.
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            string key = current[2..];

            // --bootstrap takes no value and is dropped, so it may appear anywhere without
            // swallowing the next token.
            if (string.Equals(key, "bootstrap", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(key, "help", StringComparison.OrdinalIgnoreCase))
            {
                // --help is the only flag stored without a value; the placeholder "true" only
                // makes the key present for RunAsync's check.
                values[key] = "true";
                continue;
            }

            if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException($"Missing value for '--{key}'.");
            }

            // The pre-increment consumes the value token, so the loop's own increment moves on to
            // the next flag.
            values[key] = args[++index];
        }

        return values;
    }

    /// <summary>
    /// Checks run in a fixed order and the first violation throws, either ArgumentException or
    /// ArgumentOutOfRangeException, so only one problem is reported per run.
    /// </summary>
    private static void Validate(GatewayOptions options)
    {
        if (!GatewayDeploymentProfiles.IsSupported(options.DeploymentProfile))
        {
            throw new ArgumentException(
                "Deployment profile must be ElritecCloud or CustomerCloud.");
        }

        if (!GatewayDeliveryModes.IsSupported(options.DeliveryMode))
        {
            throw new ArgumentException(
                "Delivery mode must be AzureServiceBus, AzureBlobStorage, AzureServiceBusAndBlobStorage, or ElriTecCloud.");
        }

        // Only the first listener is range-checked here, which matches the single listener
        // RunAsync builds.
        if (options.Listeners[0].Port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(options.Listeners), "MLLP port must be between 1 and 65535.");
        }

        if (options.Listeners[0].MaxConcurrentConnections is < 1 or > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(options.Listeners), "Max concurrent connections must be between 1 and 500.");
        }

        if (options.Listeners[0].IdleTimeoutSeconds is < 5 or > 3600)
        {
            throw new ArgumentOutOfRangeException(nameof(options.Listeners), "Idle timeout must be between 5 and 3600 seconds.");
        }

        if (options.Listeners[0].MaxFrameBytes is < 1024 or > 10485760)
        {
            throw new ArgumentOutOfRangeException(nameof(options.Listeners), "Max frame bytes must be between 1024 and 10485760.");
        }

        // The policy returns an error message or null. Every listener is projected to name,
        // hospital, port and message types and checked against the gateway's hospital id, with
        // null as the last argument.
        string? listenerError = DedicatedMllpListenerPolicy.Validate(
            options.Listeners.Select(listener => new DedicatedMllpListener(
                listener.Name,
                listener.HospitalId,
                listener.Port,
                listener.AllowedMessageTypes)),
            options.HospitalId,
            null);
        if (listenerError is not null)
        {
            throw new ArgumentException(listenerError, nameof(options.Listeners));
        }

        // Requires a base delay of at least 1 and a max delay no smaller than the base; base 5
        // with max 3 fails, and so does base 0 with any max.
        if (options.RetryBaseDelaySeconds < 1
            || options.RetryMaxDelaySeconds < options.RetryBaseDelaySeconds)
        {
            throw new ArgumentException("Retry max delay must be greater than or equal to retry base delay.");
        }

        if (options.SendBatchSize is < 1 or > 1000)
        {
            throw new ArgumentException("Send batch size must be between 1 and 1000.");
        }

        if (options.DeliveryWorkerCount is < 1 or > 64)
        {
            throw new ArgumentException("Delivery worker count must be between 1 and 64.");
        }

        if (options.ActivityWorkerCount is < 1 or > 16)
        {
            throw new ArgumentException("Activity worker count must be between 1 and 16.");
        }

        if (options.ProcessingClaimTimeoutMinutes is < 1 or > 1440)
        {
            throw new ArgumentException("Processing claim timeout must be between 1 and 1440 minutes.");
        }

        if (options.MaxDeliveryAttempts is < 1 or > 1000)
        {
            throw new ArgumentException("Max delivery attempts must be between 1 and 1000.");
        }

        if (options.MaxActivityDeliveryAttempts is < 1 or > 1000)
        {
            throw new ArgumentException("Max activity delivery attempts must be between 1 and 1000.");
        }

        // The try timeout is range-checked only for delivery modes that use Service Bus, so a
        // blob-only configuration with --servicebus-try-timeout-seconds 1 passes.
        if (GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode)
            && options.ServiceBusTryTimeoutSeconds is < 5 or > 300)
        {
            throw new ArgumentException("Service Bus try timeout must be between 5 and 300 seconds.");
        }

        if (options.HeartbeatIntervalSeconds < 10)
        {
            throw new ArgumentException("Heartbeat interval must be at least 10 seconds.");
        }

        if (options.SentRetentionDays < 1)
        {
            throw new ArgumentException("Sent retention must be at least 1 day.");
        }

        if (options.CleanupIntervalMinutes < 5)
        {
            throw new ArgumentException("Cleanup interval must be at least 5 minutes.");
        }

        if (string.IsNullOrWhiteSpace(options.LogPath))
        {
            throw new ArgumentException("Log path is required.");
        }

        if (options.LogRetentionDays < 1)
        {
            throw new ArgumentException("Log retention must be at least 1 day.");
        }

        // Update settings are checked only when update checks are enabled; with checks off, any
        // interval is accepted.
        if (options.EnableUpdateCheck && options.UpdateManifestEndpoint is null)
        {
            throw new ArgumentException("Update manifest URL is required when update checks are enabled.");
        }

        if (options.EnableUpdateCheck && options.UpdateCheckIntervalMinutes < 15)
        {
            throw new ArgumentException("Update check interval must be at least 15 minutes.");
        }

        // The client certificate comes from exactly one source: the store by thumbprint or a file
        // path, never both.
        if (!string.IsNullOrWhiteSpace(options.ClientCertificateThumbprint)
            && !string.IsNullOrWhiteSpace(options.ClientCertificatePath))
        {
            throw new ArgumentException(
                "Use either --client-certificate-thumbprint or --client-certificate-path, not both.");
        }

        if (!string.IsNullOrWhiteSpace(options.ClientCertificatePassword)
            && string.IsNullOrWhiteSpace(options.ClientCertificatePath))
        {
            throw new ArgumentException(
                "--client-certificate-password requires --client-certificate-path.");
        }

        // For delivery modes that GatewayDeliveryModes.RequiresGatewayClientCertificate flags, one
        // of the two certificate sources must be present.
        if (GatewayDeliveryModes.RequiresGatewayClientCertificate(options.DeliveryMode)
            && string.IsNullOrWhiteSpace(options.ClientCertificateThumbprint)
            && string.IsNullOrWhiteSpace(options.ClientCertificatePath))
        {
            throw new ArgumentException(
                "ElriTecCloud and AzureServiceBus delivery require --client-certificate-thumbprint or --client-certificate-path.");
        }

        // Service Bus modes need both a connection string and a queue or topic name; the namespace
        // details derived earlier are not checked here.
        if (GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode))
        {
            if (string.IsNullOrWhiteSpace(options.ServiceBusConnectionString)
                || string.IsNullOrWhiteSpace(options.ServiceBusQueueOrTopicName))
            {
                throw new ArgumentException(
                    "AzureServiceBus delivery requires --servicebus-connection-string and --servicebus-queue-or-topic.");
            }
        }

        if (GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode)
            && !ServiceBusRoutingModes.IsSupported(options.ServiceBusRoutingMode))
        {
            throw new ArgumentException(
                "AzureServiceBus routing mode must be SingleEntity, QueuePerHospital, or Topic.");
        }

        if (GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode)
            && string.Equals(
                options.ServiceBusRoutingMode,
                "QueuePerHospital",
                StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(options.ServiceBusHospitalQueueNameFormat))
        {
            throw new ArgumentException(
                "QueuePerHospital routing requires --servicebus-hospital-queue-pattern.");
        }

        // The URL was protected when read, so it is unprotected before it is parsed; the stored
        // options keep the protected form.
        string? archiveContainerUrl = SecretProtector.UnprotectIfNeeded(
            options.BlobArchiveContainerUrl);
        if (GatewayDeliveryModes.UsesBlobStorage(options.DeliveryMode)
            && (!Uri.TryCreate(archiveContainerUrl, UriKind.Absolute, out Uri? archiveUri)
                || archiveUri.Scheme != Uri.UriSchemeHttps
                || !archiveUri.Host.Contains(".blob.", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException(
                    "--blob-archive-container-url must be an HTTPS Azure Blob container SAS URL.");
        }

        if (GatewayDeliveryModes.UsesBlobStorage(options.DeliveryMode)
            && string.IsNullOrWhiteSpace(archiveContainerUrl))
        {
            throw new ArgumentException(
                    "AzureBlobStorage delivery requires --blob-archive-container-url.");
        }

        // RALNODEX SFTP is accepted only with the ElritecCloud profile and a cloud delivery mode, and
        // only when it is enabled.
        if (options.RalnodexSftp.Enabled)
        {
            if (!string.Equals(
                    options.DeploymentProfile,
                    "ElritecCloud",
                    StringComparison.OrdinalIgnoreCase)
                || !GatewayDeliveryModes.IsCloud(options.DeliveryMode))
            {
                throw new ArgumentException(
                    "RALNODEX SFTP is available only with --deployment-profile ElritecCloud and --delivery-mode ElriTecCloud.");
            }

            // The inbound path must start with "/", so "inbound" fails; the quarantine path is not
            // checked here. The port check uses the same 1 to 65535 range as the MLLP listener.
            if (string.IsNullOrWhiteSpace(options.RalnodexSftp.Host)
                || string.IsNullOrWhiteSpace(options.RalnodexSftp.Username)
                || string.IsNullOrWhiteSpace(options.RalnodexSftp.HostKeySha256)
                || options.RalnodexSftp.Port is < 1 or > 65535
                || !options.RalnodexSftp.InboundPath.StartsWith('/'))
            {
                throw new ArgumentException(
                    "RALNODEX SFTP requires host, port, username, pinned SHA-256 host key, and an absolute inbound path.");
            }

            // At least one authentication method is needed: a non-blank password after
            // unprotecting, or a private key path. The key passphrase is not checked.
            if (string.IsNullOrWhiteSpace(
                    SecretProtector.UnprotectIfNeeded(options.RalnodexSftp.Password))
                && string.IsNullOrWhiteSpace(options.RalnodexSftp.PrivateKeyPath))
            {
                throw new ArgumentException(
                    "RALNODEX SFTP requires --ralnodex-sftp-password or --ralnodex-sftp-private-key-path.");
            }

            // The normalized paths returned here are discarded; the options keep the strings
            // exactly as given.
            RalnodexSftpDeliveryClient.NormalizeRemotePath(options.RalnodexSftp.InboundPath);
            // The quarantine path goes through the normalizer only when unmatched files are
            // quarantined.
            if (options.RalnodexSftp.QuarantineUnmatched)
            {
                RalnodexSftpDeliveryClient.NormalizeRemotePath(options.RalnodexSftp.QuarantinePath);
            }

            // Each route needs a name and at least one non-empty match list among payload types,
            // event types, file extensions, listener names and X12 transaction sets; a named route
            // with all five empty is rejected.
            if (options.RalnodexSftp.Routes.Any(route =>
                    string.IsNullOrWhiteSpace(route.Name)
                    || (route.PayloadTypes.Count == 0
                        && route.EventTypes.Count == 0
                        && route.FileExtensions.Count == 0
                        && route.ListenerNames.Count == 0
                        && route.X12TransactionSets.Count == 0)))
            {
                throw new ArgumentException(
                    "Every RALNODEX SFTP route requires a name and at least one match condition.");
            }

            // Each route's destination path goes through the same normalizer as the inbound path,
            // again without storing the result.
            foreach (RalnodexSftpRouteOptions route in options.RalnodexSftp.Routes)
            {
                RalnodexSftpDeliveryClient.NormalizeRemotePath(route.DestinationPath);
            }
        }
    }

    /// <summary>
    /// A flag that is absent or whitespace-only counts as missing, so "--tenant-id ' '" fails just
    /// like omitting the flag.
    /// </summary>
    private static string Required(IReadOnlyDictionary<string, string> values, string key)
    {
        string? value = Optional(values, key);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"Missing required '--{key}'.");
        }

        return value;
    }

    /// <summary>
    /// Every other reader builds on this one, so a whitespace-only value always behaves like an
    /// absent flag and falls back to the default.
    /// </summary>
    private static string? Optional(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    private static string ValueOrDefault(IReadOnlyDictionary<string, string> values, string key, string defaultValue)
    {
        return Optional(values, key) ?? defaultValue;
    }

    /// <summary>
    /// int.Parse uses the current culture and does no range check: "abc" throws FormatException,
    /// "99999999999" throws OverflowException, and ranges are left to Validate.
    /// </summary>
    private static int IntValueOrDefault(IReadOnlyDictionary<string, string> values, string key, int defaultValue)
    {
        return Optional(values, key) is { } value ? int.Parse(value) : defaultValue;
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, then trims and drops empty pieces. For example,
    /// "ADT, BAR;DFT" becomes ["ADT", "BAR", "DFT"]; when neither the flag nor a default is given,
    /// the result is an empty list.
    /// </summary>
    private static List<string> ListValueOrDefault(
        IReadOnlyDictionary<string, string> values,
        string key,
        string? defaultValue = null)
    {
        string? value = Optional(values, key) ?? defaultValue;
        return value is null
            ? []
            : value.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// bool.Parse accepts only "true" or "false" in any letter case, so "yes" or "1" throws
    /// FormatException.
    /// </summary>
    private static bool BoolValueOrDefault(
        IReadOnlyDictionary<string, string> values,
        string key,
        bool defaultValue)
    {
        return Optional(values, key) is { } value ? bool.Parse(value) : defaultValue;
    }

    /// <summary>
    /// Returns null only when both the flag and the default are blank. A non-blank value must be an
    /// absolute URI, or the Uri constructor throws UriFormatException.
    /// </summary>
    private static Uri? UriValueOrDefault(
        IReadOnlyDictionary<string, string> values,
        string key,
        string defaultValue)
    {
        string? value = ValueOrDefault(values, key, defaultValue);
        return string.IsNullOrWhiteSpace(value) ? null : new Uri(value);
    }

    /// <summary>
    /// Used only when --outbox-path is missing or blank; the choice follows the running OS, not the
    /// target host.
    /// </summary>
    private static string DefaultOutboxPath()
    {
        return OperatingSystem.IsWindows()
            ? @"C:\ProgramData\ElriTec\Gateway\outbox"
            : "/var/lib/elritec-gateway/outbox";
    }

    /// <summary>
    /// Used only when --log-path is missing or blank, with the same OS-based choice as the outbox
    /// path.
    /// </summary>
    private static string DefaultLogPath()
    {
        return OperatingSystem.IsWindows()
            ? @"C:\ProgramData\ElriTec\Gateway\logs"
            : "/var/log/elritec-gateway";
    }

    /// <summary>
    /// In this raw string literal, the indentation up to the closing quotes' column is stripped
    /// from every line, so the printed text starts at column zero.
    /// </summary>
    private static void PrintUsage()
    {
        Console.WriteLine("""
        Elritec Gateway bootstrap

        Required:
          --tenant-id <tenant>
          --hospital-id <hospital>
          --gateway-id <gateway>
          --api-key <axg_...>
          --cloud-url <https://www.elritec.com>

        Common:
          --deployment-profile <ElritecCloud|CustomerCloud>
          --client-certificate-thumbprint <thumbprint>
          --client-certificate-path <pfx-path>
          --client-certificate-password <pfx-password>
          --delivery-mode <AzureServiceBus|AzureBlobStorage|AzureServiceBusAndBlobStorage|ElriTecCloud>
          --servicebus-connection-string <connection-string>
          --servicebus-queue-or-topic <queue-or-topic-name>
          --servicebus-routing-mode <SingleEntity|QueuePerHospital|Topic>
          --servicebus-hospital-queue-pattern <{tenantId}-{hospitalId}-hl7-events>
          --blob-archive-container-url <https://account.blob.core.windows.net/container?sas>
          --blob-archive-path <hl7-archive>
          --ralnodex-sftp-enabled <true|false> (ElritecCloud only)
          --ralnodex-sftp-host <host>
          --ralnodex-sftp-port <22>
          --ralnodex-sftp-username <username>
          --ralnodex-sftp-password <password>
          --ralnodex-sftp-private-key-path <path>
          --ralnodex-sftp-private-key-passphrase <passphrase>
          --ralnodex-sftp-host-key-sha256 <SHA256:base64>
          --ralnodex-sftp-inbound-path </inbound>
          --ralnodex-sftp-quarantine-path </quarantine>
          --ralnodex-sftp-quarantine-unmatched <true|false>
          --port <10141>
          --bind-ip <0.0.0.0>
          --allowed-sender-ip-ranges <10.1.2.3,10.1.2.0/24>
          --allowed-message-types <ADT,BAR,DFT>
          --max-concurrent-connections <50>
          --idle-timeout-seconds <120>
          --max-frame-bytes <262144>
          --listener-name <adt-feed>
          --msh3 <sending-application>
          --msh4 <sending-facility>
          --outbox-path <path>
          --send-batch-size <100>
          --delivery-worker-count <8>
          --activity-worker-count <2>
          --processing-claim-timeout-minutes <15>
          --log-path <path>
          --log-retention-days <14>
          --sent-retention-days <7>
          --cleanup-interval-minutes <60>
          --enable-update-check <false>
          --update-manifest-url <https://www.elritec.com/gateway/updates/latest>
          --update-check-interval-minutes <360>
          --output <appsettings.Production.json>
        """);
    }
}
