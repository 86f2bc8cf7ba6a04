/*
 * Starts the gateway agent as a generic host, or runs one of two one-shot commands instead. A
 * --bootstrap argument hands control to the bootstrapper and exits before any host is built. A
 * --diagnostics argument loads configuration, hardens Windows paths, writes a bundle and exits
 * before logging, options or services are registered. Otherwise the Gateway section is bound to
 * GatewayOptions, then a post-configure step resolves secrets, fills in omitted SFTP sender
 * identity and normalizes cloud endpoints, and a long validation chain is checked at start. The
 * static helpers below back those validators and the post-configure step, after which delivery
 * clients, outboxes and hosted services are registered and the host runs until shutdown.
 */
using ElriTec.Gateway.Agent;
using ElriTec.Shared;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting.WindowsServices;

internal class Program
{
    /// <summary>
    /// Mode flags are matched against whole arguments, ignoring case. For example, "--Bootstrap"
    /// selects bootstrap mode, but "--bootstrap=true" does not.
    /// </summary>
    private static async Task Main(string[] args)
    {
        // Bootstrap is checked before any configuration is built, so it takes priority when both
        // --bootstrap and --diagnostics are passed.
        if (args.Contains("--bootstrap", StringComparer.OrdinalIgnoreCase))
        {
            // The bootstrapper's integer result becomes the process exit code.
            // CancellationToken.None means this run is never cancelled through a token.
            Environment.ExitCode = await GatewayBootstrapper.RunAsync(args, CancellationToken.None);
            return;
        }

        // CreateApplicationBuilder already registers its default configuration sources. The
        // sources added further down are added later and therefore override those defaults for any
        // key they share.
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.Configure<HostOptions>(options =>
        {
            // With Ignore, an exception escaping one background service is not allowed to stop the
            // host, so the remaining listeners and senders keep running.
            options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
        });

        if (OperatingSystem.IsWindows())
        {
            // The service name applies when the process runs under the Windows Service Control
            // Manager. Console runs on Windows are still possible.
            builder.Services.AddWindowsService(options => options.ServiceName = "Elritec Gateway Agent");
        }

        // Later sources win, so precedence is: the machine-wide mutable file over the builder
        // defaults, environment variables over that file, and command-line arguments over
        // everything. The file is optional, so a missing file is not an error.
        builder.Configuration
            .AddJsonFile(GetMutableConfigurationPath(), optional: true, reloadOnChange: true)
            .AddEnvironmentVariables()
            .AddCommandLine(args);
        if (OperatingSystem.IsWindows())
        {
            // This reads the raw configuration before options are bound or validated, so the
            // outbox and log paths may be null or blank here. Folders that already exist keep
            // their ACLs at this point; only newly created ones are hardened.
            WindowsAclHardener.HardenGatewayPaths(
                GetMutableConfigurationPath(),
                builder.Configuration.GetSection("Gateway").GetValue<string>("OutboxPath"),
                builder.Configuration.GetSection("Gateway").GetValue<string>("LogPath"),
                forceDirectoryAcl: false);
        }

        // Diagnostics runs after ACL hardening but before options are registered, so
        // ValidateOnStart is never reached. A bundle can therefore be written even when the
        // configuration would fail validation.
        if (args.Contains("--diagnostics", StringComparer.OrdinalIgnoreCase))
        {
            // This is null when --output is absent or is the last argument. The exporter then
            // receives a null output path.
            var outputPath = GetCommandValue(args, "--output");
            // The exporter receives the raw configuration, not bound or validated options, and
            // returns the path it wrote.
            string path = await GatewayDiagnosticsExporter.ExportAsync(builder.Configuration, outputPath, CancellationToken.None);
            Console.WriteLine($"Wrote diagnostics bundle: {path}");
            return;
        }

        // The file logger provider is built from raw configuration. It is constructed here,
        // outside dependency injection, so it does not depend on validated GatewayOptions.
        builder.Logging.AddProvider(new GatewayFileLoggerProvider(builder.Configuration));

        // PostConfigure actions run after the Bind below even though they are registered first,
        // and validators run after all post-configure actions. Every Validate check therefore sees
        // resolved secrets, inherited SFTP identity and normalized endpoints rather than the raw
        // bound values.
        builder.Services.PostConfigure<GatewayOptions>(options =>
        {
            // Each secret-bearing field is passed through UnprotectIfNeeded and the result is
            // written back in place. The per-listener loops below do the same for secrets held on
            // individual listeners.
            options.ApiKey = SecretProtector.UnprotectIfNeeded(options.ApiKey);
            options.ClientCertificatePassword = SecretProtector.UnprotectIfNeeded(options.ClientCertificatePassword);
            options.ServiceBusConnectionString = SecretProtector.UnprotectIfNeeded(options.ServiceBusConnectionString);
            options.BlobArchiveContainerUrl = SecretProtector.UnprotectIfNeeded(options.BlobArchiveContainerUrl);
            options.RalnodexSftp.Password = SecretProtector.UnprotectIfNeeded(options.RalnodexSftp.Password);
            options.RalnodexSftp.PrivateKeyPassphrase = SecretProtector.UnprotectIfNeeded(options.RalnodexSftp.PrivateKeyPassphrase);

            // API listeners carry two secrets, their request API key and their server certificate
            // password.
            foreach (ApiListenerOptions listener in options.ApiListeners)
            {
                listener.ApiKey = SecretProtector.UnprotectIfNeeded(listener.ApiKey);
                listener.ServerCertificatePassword = SecretProtector.UnprotectIfNeeded(listener.ServerCertificatePassword);
            }

            // MLLP listeners hold only a server certificate password among their secrets.
            foreach (GatewayListenerOptions listener in options.Listeners)
            {
                listener.ServerCertificatePassword = SecretProtector.UnprotectIfNeeded(listener.ServerCertificatePassword);
            }

            // SFTP bulk listeners can hold their own Service Bus connection string, which the
            // validators use when a listener does not use the default Service Bus destination.
            foreach (SftpBulkFileListenerOptions sftpListener in options.SftpBulkFileListeners)
            {
                sftpListener.Password = SecretProtector.UnprotectIfNeeded(sftpListener.Password);
                sftpListener.PrivateKeyPassphrase = SecretProtector.UnprotectIfNeeded(sftpListener.PrivateKeyPassphrase);
                sftpListener.ServiceBusConnectionString = SecretProtector.UnprotectIfNeeded(sftpListener.ServiceBusConnectionString);
            }

            // This runs after secrets are resolved and before validation. Copied sender identity
            // values are therefore in place before any options consumer reads them.
            InheritOmittedSftpSenderIdentity(options);

            // The three main cloud endpoints are always replaced with their normalized form.
            options.CloudEndpoint = GatewayCloudEndpointNormalizer.Normalize(options.CloudEndpoint);
            options.CloudHeartbeatEndpoint = GatewayCloudEndpointNormalizer.Normalize(options.CloudHeartbeatEndpoint);
            options.CloudActivityEndpoint = GatewayCloudEndpointNormalizer.Normalize(options.CloudActivityEndpoint);
            // The delivery authorization endpoint is derived from the main cloud endpoint only
            // when the configured one is loopback and the main one is not. For example, a loopback
            // authorization URL paired with a remote CloudEndpoint becomes that remote base URL
            // with "delivery-authorization" appended. In all other cases the configured value is
            // only normalized.
            options.CloudDeliveryAuthorizationEndpoint = options.CloudDeliveryAuthorizationEndpoint.IsLoopback
                && !options.CloudEndpoint.IsLoopback
                ? GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(
                    GatewayCloudEndpointNormalizer.NormalizeBaseUrl(options.CloudEndpoint.ToString()),
                    "delivery-authorization")
                : GatewayCloudEndpointNormalizer.Normalize(options.CloudDeliveryAuthorizationEndpoint);
            // A null update manifest endpoint stays null, so the EnableUpdateCheck validator can
            // still detect that it is missing.
            if (options.UpdateManifestEndpoint is not null)
            {
                options.UpdateManifestEndpoint = GatewayCloudEndpointNormalizer.Normalize(options.UpdateManifestEndpoint);
            }
        });

        // Each Validate call registers its own check. At start, ValidateOnStart runs all of them
        // against the post-configured options, and every failing message is gathered into one
        // OptionsValidationException that stops startup. Most checks are written as "!flag ||
        // condition", so features that are disabled or unused skip their rules. MLLP listener
        // rules apply to every entry, because those listeners have no Enabled test. The byte
        // limits are powers of two: 10485760 is 10 MiB, 1073741824 is 1 GiB, and 1099511627776 is
        // 1 TiB.
        builder.Services.AddOptions<GatewayOptions>()
            .Bind(builder.Configuration.GetSection("Gateway"))
            .Validate(options => GatewayDeploymentProfiles.IsSupported(options.DeploymentProfile), "DeploymentProfile must be ElritecCloud or CustomerCloud.")
            .Validate(options => !string.IsNullOrWhiteSpace(options.TenantId), "TenantId is required.")
            .Validate(options => GatewayFacilityPolicy.Validate(options.DeploymentModel, options.HospitalId, options.Facilities) is null, "Gateway deployment model and facility configuration are invalid.")
            .Validate(options => !string.IsNullOrWhiteSpace(options.GatewayId), "GatewayId is required.")
            .Validate(
                options => !options.RalnodexSftp.Enabled || string.Equals(
                    options.DeploymentProfile,
                    "ElritecCloud",
                    StringComparison.OrdinalIgnoreCase),
                "RALNODEX SFTP delivery is available only for the ElritecCloud deployment profile.")
            .Validate(
                options => !options.RalnodexSftp.Enabled
                    || GatewayDeliveryModes.IsCloud(options.DeliveryMode),
                "RALNODEX SFTP delivery requires DeliveryMode=ElriTecCloud.")
            .Validate(
                options => !options.RalnodexSftp.Enabled || !string.IsNullOrWhiteSpace(options.RalnodexSftp.Host),
                "RALNODEX SFTP host is required.")
            .Validate(
                options => !options.RalnodexSftp.Enabled || options.RalnodexSftp.Port is >= 1 and <= 65535,
                "RALNODEX SFTP port must be between 1 and 65535.")
            .Validate(
                options => !options.RalnodexSftp.Enabled
                    || !string.IsNullOrWhiteSpace(options.RalnodexSftp.Username),
                "RALNODEX SFTP username is required.")
            .Validate(
                options => !options.RalnodexSftp.Enabled
                    || !string.IsNullOrWhiteSpace(options.RalnodexSftp.Password)
                    || !string.IsNullOrWhiteSpace(options.RalnodexSftp.PrivateKeyPath),
                "RALNODEX SFTP requires a password or private key.")
            .Validate(
                options => !options.RalnodexSftp.Enabled
                    || !string.IsNullOrWhiteSpace(options.RalnodexSftp.HostKeySha256),
                "RALNODEX SFTP requires a pinned SHA-256 host key.")
            .Validate(
                options => !options.RalnodexSftp.Enabled || options.RalnodexSftp.InboundPath.StartsWith('/'),
                "RALNODEX SFTP inbound path must be absolute.")
            .Validate(
                options => !options.RalnodexSftp.Enabled || !options.RalnodexSftp.QuarantineUnmatched
                    || options.RalnodexSftp.QuarantinePath.StartsWith('/'),
                "RALNODEX SFTP quarantine path must be absolute.")
            .Validate(
                options => !options.RalnodexSftp.Enabled || options.RalnodexSftp.Routes.All(IsRalnodexSftpRouteValid),
                "Every RALNODEX SFTP route requires a name, absolute destination, and at least one match condition.")
            .Validate(
                options => !options.RalnodexSftp.Enabled
                    || options.RalnodexSftp.Routes
                        .Select(route => route.Name)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count() == options.RalnodexSftp.Routes.Count,
                "RALNODEX SFTP route names must be unique.")
            .Validate(
                options => string.IsNullOrWhiteSpace(options.ClientCertificateThumbprint) ||
                           string.IsNullOrWhiteSpace(options.ClientCertificatePath),
                "Use either ClientCertificateThumbprint or ClientCertificatePath, not both.")
            .Validate(
                options => string.IsNullOrWhiteSpace(options.ClientCertificatePassword) ||
                           !string.IsNullOrWhiteSpace(options.ClientCertificatePath),
                "ClientCertificatePassword requires ClientCertificatePath.")
            .Validate(
                options => GatewayDeliveryModes.IsSupported(options.DeliveryMode),
                "DeliveryMode must be ElriTecCloud, AzureServiceBus, AzureBlobStorage, or AzureServiceBusAndBlobStorage.")
            .Validate(
                options => !GatewayDeliveryModes.RequiresGatewayClientCertificate(options.DeliveryMode) || HasExactlyOneCertificateSource(options),
                "ElriTecCloud and Service Bus delivery require a gateway client certificate thumbprint or PFX path.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode)
                    || options.ServiceBusUseManagedIdentity
                    || !string.IsNullOrWhiteSpace(options.ServiceBusConnectionString),
                "ServiceBusConnectionString is required when Service Bus delivery is selected without managed identity.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode)
                    || !options.ServiceBusUseManagedIdentity
                    || !string.IsNullOrWhiteSpace(options.ServiceBusNamespaceHost),
                "ServiceBusNamespaceHost is required when managed identity delivery is selected.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode)
                    || !string.IsNullOrWhiteSpace(options.ServiceBusQueueOrTopicName),
                "ServiceBusQueueOrTopicName is required when Service Bus delivery is selected.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode)
                    || ServiceBusRoutingModes.IsSupported(options.ServiceBusRoutingMode),
                "ServiceBusRoutingMode must be SingleEntity, QueuePerHospital, or Topic.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode)
                    || !string.Equals(options.ServiceBusRoutingMode, "QueuePerHospital", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(options.ServiceBusHospitalQueueNameFormat),
                "ServiceBusHospitalQueueNameFormat is required for QueuePerHospital routing.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode)
                    || options.ServiceBusTryTimeoutSeconds is >= 5 and <= 300,
                "ServiceBusTryTimeoutSeconds must be between 5 and 300.")
            .Validate(
                options => !GatewayDeliveryModes.UsesBlobStorage(options.DeliveryMode)
                    || IsHttpsBlobContainerUrl(options.BlobArchiveContainerUrl),
                "BlobArchiveContainerUrl must be a valid HTTPS container SAS URL when Blob Storage delivery is selected.")
            .Validate(
                options => !GatewayDeliveryModes.UsesBlobStorage(options.DeliveryMode)
                    || !string.IsNullOrWhiteSpace(options.BlobArchiveContainerUrl),
                "BlobArchiveContainerUrl is required when Blob Storage delivery is selected.")
            .Validate(
                options => options.Listeners.Count > 0
                    || options.SftpBulkFileListeners.Any(listener => listener.Enabled)
                    || options.ApiListeners.Any(listener => listener.Enabled),
                "At least one MLLP, SFTP, or API interface is required.")
            .Validate(
                options => options.SentRetentionDays >= 1,
                "SentRetentionDays must be at least 1.")
            .Validate(
                options => options.CleanupIntervalMinutes >= 5,
                "CleanupIntervalMinutes must be at least 5.")
            .Validate(
                options => !string.IsNullOrWhiteSpace(options.LogPath),
                "LogPath is required.")
            .Validate(
                options => options.LogRetentionDays >= 1,
                "LogRetentionDays must be at least 1.")
            .Validate(
                options => !options.EnableUpdateCheck || options.UpdateManifestEndpoint is not null,
                "UpdateManifestEndpoint is required when EnableUpdateCheck is true.")
            .Validate(
                options => !options.EnableUpdateCheck || options.UpdateCheckIntervalMinutes >= 15,
                "UpdateCheckIntervalMinutes must be at least 15 when update checks are enabled.")
            .Validate(
                options => options.EntitlementGracePeriodDays is >= 0 and <= 365,
                "EntitlementGracePeriodDays must be between 0 and 365.")
            .Validate(
                options => options.EntitlementCheckIntervalMinutes is >= 15 and <= 1440,
                "EntitlementCheckIntervalMinutes must be between 15 and 1440.")
            .Validate(
                options => options.SendBatchSize is >= 1 and <= 1000,
                "SendBatchSize must be between 1 and 1000.")
            .Validate(
                options => options.MinimumFreeDiskSpaceBytes is >= 0 and <= 1099511627776,
                "MinimumFreeDiskSpaceBytes must be between 0 and 1099511627776.")
            .Validate(
                options => options.DeliveryWorkerCount is >= 1 and <= 64,
                "DeliveryWorkerCount must be between 1 and 64.")
            .Validate(
                options => options.ActivityWorkerCount is >= 1 and <= 16,
                "ActivityWorkerCount must be between 1 and 16.")
            .Validate(
                options => options.ProcessingClaimTimeoutMinutes is >= 1 and <= 1440,
                "ProcessingClaimTimeoutMinutes must be between 1 and 1440.")
            .Validate(
                options => options.MaxDeliveryAttempts is >= 1 and <= 1000,
                "MaxDeliveryAttempts must be between 1 and 1000.")
            .Validate(
                options => options.MaxActivityDeliveryAttempts is >= 1 and <= 1000,
                "MaxActivityDeliveryAttempts must be between 1 and 1000.")
            .Validate(
                options => options.Listeners.All(listener => listener.Port is >= 1 and <= 65535),
                "Each listener port must be between 1 and 65535.")
            .Validate(
                options => options.Listeners.All(listener => listener.MaxConcurrentConnections is >= 1 and <= 500),
                "Each listener MaxConcurrentConnections must be between 1 and 500.")
            .Validate(
                options => options.Listeners.All(listener => listener.IdleTimeoutSeconds is >= 5 and <= 3600),
                "Each listener IdleTimeoutSeconds must be between 5 and 3600.")
            .Validate(
                options => options.Listeners.All(listener => listener.MaxFrameBytes is >= 1024 and <= 10485760),
                "Each listener MaxFrameBytes must be between 1024 and 10485760.")
            .Validate(
                options => options.Listeners.All(listener => !listener.RequireTls ||
                    HasExactlyOneCertificateSource(listener)),
                "Each TLS MLLP listener requires exactly one server certificate thumbprint or PFX path.")
            .Validate(
                options => options.Listeners.All(listener => !listener.RequireClientCertificate || listener.RequireTls),
                "An MLLP client certificate can only be required when TLS is enabled.")
            .Validate(
                options => options.Listeners.All(listener => !listener.RequireClientCertificate ||
                    listener.AllowedClientCertificateThumbprints.Count > 0),
                "Each mTLS MLLP listener requires at least one allowed client certificate thumbprint.")
            .Validate(
                options => HasUniqueTcpBindings(options.Listeners),
                "Each listener BindIp and port combination must be unique.")
            .Validate(options => DedicatedMllpListenerPolicy.Validate(
                    options.Listeners.Select(listener => new DedicatedMllpListener(
                        listener.Name,
                        listener.HospitalId,
                        listener.Port,
                        listener.AllowedMessageTypes)),
                    options.HospitalId,
                    GatewayFacilityPolicy.AuthorizedHospitalIds(
                        options.DeploymentModel,
                        options.HospitalId,
                        options.Facilities)) is null,
                "Each MLLP listener must belong to an authorized facility and use one unique port for exactly one MSH-9 message type.")
            .Validate(
                options => HasAuthorizedConfiguredHospitals(options),
                "Every enabled interface must belong to an authorized hospital/facility.")
            .Validate(
                options => options.Listeners.All(listener => listener.AllowedMessageTypes.All(type => !string.IsNullOrWhiteSpace(type))),
                "Listener allowed message types cannot contain empty values.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    listener.AllowedMessageTypes.All(type => !string.IsNullOrWhiteSpace(type))),
                "SFTP allowed message types cannot contain empty values.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || SftpPayloadTypes.IsSupported(listener.PayloadType)),
                "Each enabled SFTP bulk listener PayloadType must be HL7, CustomData, or X12.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || !SftpPayloadTypes.IsX12(listener.PayloadType) ||
                    listener.AllowedMessageTypes.Count > 0),
                "Each enabled X12 EDI folder requires allowed ST-01 transaction sets.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || !string.IsNullOrWhiteSpace(listener.Name)),
                "Each enabled SFTP bulk listener requires a name.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || !string.IsNullOrWhiteSpace(listener.HospitalId)),
                "Each enabled SFTP bulk listener requires HospitalId.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || !string.IsNullOrWhiteSpace(listener.Host)),
                "Each enabled SFTP bulk listener requires Host.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || listener.Port is >= 1 and <= 65535),
                "Each enabled SFTP bulk listener port must be between 1 and 65535.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || !string.IsNullOrWhiteSpace(listener.Username)),
                "Each enabled SFTP bulk listener requires Username.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || !string.IsNullOrWhiteSpace(listener.Password) ||
                    !string.IsNullOrWhiteSpace(listener.PrivateKeyPath)),
                "Each enabled SFTP bulk listener requires Password or PrivateKeyPath.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || !string.IsNullOrWhiteSpace(listener.HostKeySha256)),
                "Each enabled SFTP bulk listener requires a pinned SHA-256 host key.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode) ||
                           options.SftpBulkFileListeners.All(listener =>
                               !listener.Enabled || listener.UseDefaultServiceBusDestination ||
                               !string.IsNullOrWhiteSpace(listener.ServiceBusConnectionString)),
                "Each enabled SFTP bulk listener using a separate Service Bus destination requires ServiceBusConnectionString.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode) ||
                           options.SftpBulkFileListeners.All(listener =>
                               !listener.Enabled || listener.UseDefaultServiceBusDestination ||
                               !string.IsNullOrWhiteSpace(listener.ServiceBusQueueOrTopicName)),
                "Each enabled SFTP bulk listener using a separate Service Bus destination requires ServiceBusQueueOrTopicName.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode) ||
                           options.SftpBulkFileListeners.All(listener =>
                               !listener.Enabled || listener.UseDefaultServiceBusDestination ||
                               ServiceBusRoutingModes.IsSupported(listener.ServiceBusRoutingMode)),
                "Each enabled SFTP bulk listener ServiceBusRoutingMode must be SingleEntity, QueuePerHospital, or Topic.")
            .Validate(
                options => !GatewayDeliveryModes.UsesServiceBus(options.DeliveryMode) ||
                           options.SftpBulkFileListeners.All(listener =>
                               !listener.Enabled || listener.UseDefaultServiceBusDestination ||
                               !string.Equals(listener.ServiceBusRoutingMode, "QueuePerHospital", StringComparison.OrdinalIgnoreCase) ||
                               !string.IsNullOrWhiteSpace(listener.ServiceBusHospitalQueueNameFormat)),
                "Each enabled SFTP bulk listener using QueuePerHospital routing requires ServiceBusHospitalQueueNameFormat.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || listener.PollIntervalSeconds is >= 5 and <= 3600),
                "Each enabled SFTP bulk listener PollIntervalSeconds must be between 5 and 3600.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || listener.StableFileSeconds is >= 1 and <= 300),
                "Each enabled SFTP bulk listener StableFileSeconds must be between 1 and 300.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || listener.MaxFileBytes is >= 1024 and <= 1073741824),
                "Each enabled SFTP bulk listener MaxFileBytes must be between 1024 and 1073741824.")
            .Validate(
                options => options.SftpBulkFileListeners.All(listener =>
                    !listener.Enabled || listener.MaxMessagesPerFile is >= 1 and <= 1000000),
                "Each enabled SFTP bulk listener MaxMessagesPerFile must be between 1 and 1000000.")
            .Validate(
                options => SftpFacilityFolderPolicy.Validate(options.SftpBulkFileListeners) is null,
                "Every enabled SFTP facility mapping must use unique, absolute inbound, processing, archive, and error paths on its SFTP server.")
            .Validate(
                options => options.ApiListeners.All(listener =>
                    !listener.Enabled || !string.IsNullOrWhiteSpace(listener.Name)),
                "Each enabled API listener requires a name.")
            .Validate(
                options => options.ApiListeners.All(listener =>
                    !listener.Enabled || listener.Port is >= 1 and <= 65535),
                "Each enabled API listener port must be between 1 and 65535.")
            .Validate(
                options => options.ApiListeners.All(listener =>
                    !listener.Enabled || !string.IsNullOrWhiteSpace(listener.Path) && listener.Path.StartsWith('/')),
                "Each enabled API listener path must start with '/'.")
            .Validate(
                options => options.ApiListeners.All(listener =>
                    !listener.Enabled || !string.IsNullOrWhiteSpace(listener.ApiKey)),
                "Each enabled API listener requires an API key.")
            .Validate(
                options => options.ApiListeners.All(listener =>
                    !listener.Enabled || listener.MaxRequestBytes is >= 1024 and <= 1073741824),
                "Each enabled API listener MaxRequestBytes must be between 1024 and 1073741824.")
            .Validate(
                options => options.ApiListeners.All(listener =>
                    !listener.Enabled || SftpPayloadTypes.IsSupported(listener.PayloadType)),
                "Each enabled API listener PayloadType must be HL7, CustomData, or X12.")
            .Validate(
                options => options.ApiListeners.All(listener =>
                    !listener.Enabled || !listener.RequireHttps || HasExactlyOneCertificateSource(listener)),
                "Each HTTPS API listener requires a server certificate thumbprint or PFX path.")
            .Validate(
                options => HasUniqueApiBindings(options.ApiListeners),
                "Each enabled API listener bind address, port, and path combination must be unique.")
            .ValidateOnStart();

        // A single loader instance is shared by the HTTP handler factory below and by any other
        // service that resolves it.
        builder.Services.AddSingleton<GatewayClientCertificateLoader>();
        // CloudEventClient is a typed HttpClient, so IHttpClientFactory owns its handler and may
        // build a new primary handler whenever the pooled one is rotated.
        builder.Services.AddHttpClient<CloudEventClient>()
            .ConfigurePrimaryHttpMessageHandler(provider =>
            {
                // This factory runs each time a primary handler is created. The client certificate
                // is therefore loaded again for every new handler, not just once per process.
                var handler = new HttpClientHandler();
                var clientCertificate = provider.GetRequiredService<GatewayClientCertificateLoader>().Load();
                // When the loader returns null, the handler is left without a client certificate,
                // and requests go out without mutual TLS.
                if (clientCertificate is not null)
                {
                    handler.ClientCertificates.Add(clientCertificate);
                }

                return handler;
            });
        // The delivery clients are singletons, so each has one instance per host that is shared by
        // every service resolving it.
        builder.Services.AddSingleton<ElriTecCloudDeliveryClient>();
        builder.Services.AddSingleton<RalnodexSftpDeliveryClient>();
        builder.Services.AddSingleton<DirectDeliveryAuthorizationLease>();
        builder.Services.AddSingleton<AzureServiceBusDeliveryClient>();
        builder.Services.AddSingleton<AzureBlobStorageDeliveryClient>();
        builder.Services.AddSingleton<BlobArchiveClient>();
        builder.Services.AddSingleton<EventDeliveryClientFactory>();
        // Whatever the factory's Create returns is resolved once and reused for the host's
        // lifetime. Options reloads do not change which delivery client is in use.
        builder.Services.AddSingleton<EventDeliveryClient>(provider => provider.GetRequiredService<EventDeliveryClientFactory>().Create());
        // Both outboxes are singletons, so the services that write to an outbox and the services
        // that drain it resolve the same instance.
        builder.Services.AddSingleton<DurableOutbox>();
        builder.Services.AddSingleton<DurableActivityOutbox>();
        builder.Services.AddSingleton<ActivityDeliveryBackoff>();
        builder.Services.AddSingleton<GatewayEventFactory>();
        // Hosted services start in registration order, so the MLLP, SFTP and API listeners start
        // before the outbox senders, cleanup, heartbeat, update and entitlement services.
        builder.Services.AddHostedService<MllpListenerHostedService>();
        builder.Services.AddHostedService<SftpBulkFileHostedService>();
        builder.Services.AddHostedService<ApiListenerHostedService>();
        builder.Services.AddHostedService<OutboxSenderHostedService>();
        builder.Services.AddHostedService<ActivityOutboxSenderHostedService>();
        builder.Services.AddHostedService<OutboxCleanupHostedService>();
        builder.Services.AddHostedService<GatewayHeartbeatHostedService>();
        builder.Services.AddHostedService<GatewayUpdateCheckHostedService>();
        builder.Services.AddHostedService<GatewayEntitlementHostedService>();

        // Building the host resolves nothing from the validation chain yet. Validation failures
        // surface when Run starts the host.
        IHost host = builder.Build();
        // Run blocks the calling thread until the host shuts down, then Main returns.
        host.Run();
    }

    /// <summary>
    /// Requires exactly one of thumbprint and PFX path by taking the XOR of their blank checks. A
    /// thumbprint with no path gives false ^ true = true. Both set gives false ^ false = false.
    /// Neither set gives true ^ true = false.
    /// </summary>
    internal static bool HasExactlyOneCertificateSource(GatewayOptions options)
    {
        return string.IsNullOrWhiteSpace(options.ClientCertificateThumbprint) ^
               string.IsNullOrWhiteSpace(options.ClientCertificatePath);
    }

    /// <summary>
    /// Every interface's HospitalId must be in the authorized set that the facility policy derives
    /// from the deployment model, the primary HospitalId and the facility list.
    /// </summary>
    internal static bool HasAuthorizedConfiguredHospitals(GatewayOptions options)
    {
        IReadOnlySet<string> authorized = GatewayFacilityPolicy.AuthorizedHospitalIds(
            options.DeploymentModel,
            options.HospitalId,
            options.Facilities);

        // MLLP listeners are always checked, while SFTP and API listeners are checked only when
        // enabled. HospitalId is trimmed first, so " H1 " is looked up as "H1".
        return options.Listeners.All(listener =>
                authorized.Contains(listener.HospitalId.Trim()))
            && options.SftpBulkFileListeners.All(listener =>
                !listener.Enabled || authorized.Contains(listener.HospitalId.Trim()))
            && options.ApiListeners.All(listener =>
                !listener.Enabled || authorized.Contains(listener.HospitalId.Trim()));
    }

    /// <summary>
    /// This is the same XOR rule applied to an API listener's server certificate. Only the HTTPS
    /// validator calls it, and only for enabled listeners that require HTTPS.
    /// </summary>
    internal static bool HasExactlyOneCertificateSource(ApiListenerOptions listener)
    {
        return string.IsNullOrWhiteSpace(listener.ServerCertificateThumbprint) ^
               string.IsNullOrWhiteSpace(listener.ServerCertificatePath);
    }

    /// <summary>
    /// This is the same XOR rule for MLLP listener server certificates, applied only to listeners
    /// that require TLS.
    /// </summary>
    internal static bool HasExactlyOneCertificateSource(GatewayListenerOptions listener)
    {
        return string.IsNullOrWhiteSpace(listener.ServerCertificateThumbprint) ^
               string.IsNullOrWhiteSpace(listener.ServerCertificatePath);
    }

    /// <summary>
    /// Enabled listeners are unique when the count of their distinct binding keys equals the count
    /// of enabled listeners. Disabled listeners are ignored on both sides of the comparison.
    /// </summary>
    internal static bool HasUniqueApiBindings(IEnumerable<ApiListenerOptions> listeners)
    {
        return listeners
            .Where(listener => listener.Enabled)
            .Select(listener => $"{listener.BindIp.Trim().ToLowerInvariant()}:{listener.Port}:{listener.Path.Trim().TrimEnd('/').ToLowerInvariant()}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() == listeners.Count(listener => listener.Enabled);
    }

    internal static bool IsHttpsBlobContainerUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// A route is valid when it has a name, an absolute destination without dot segments, and at
    /// least one non-empty match list.
    /// </summary>
    internal static bool IsRalnodexSftpRouteValid(RalnodexSftpRouteOptions route)
    {
        // Empty segments are dropped before the dot check, so "/out//lab" is accepted while
        // "/out/../etc" and "/out/./x" are rejected. A route whose match lists are all empty would
        // carry no condition at all and is refused.
        return !string.IsNullOrWhiteSpace(route.Name)
               && route.DestinationPath.StartsWith('/')
               && !route.DestinationPath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                   .Any(segment => segment is "." or "..")
               && (route.PayloadTypes.Count > 0
                   || route.EventTypes.Count > 0
                   || route.FileExtensions.Count > 0
                   || route.ListenerNames.Count > 0
                   || route.X12TransactionSets.Count > 0);
    }

    /// <summary>
    /// MLLP listeners conflict when any pair overlaps, not only when their text is identical. This
    /// is why a distinct-count approach like the API check is not used here.
    /// </summary>
    internal static bool HasUniqueTcpBindings(IEnumerable<GatewayListenerOptions> listeners)
    {
        // The input is materialized once, so the nested loops index a list instead of enumerating
        // the source repeatedly.
        var items = listeners.ToList();
        for (var index = 0; index < items.Count; index++)
        {
            // Starting the inner loop at index + 1 compares each unordered pair exactly once and
            // skips comparing a listener with itself.
            for (var other = index + 1; other < items.Count; other++)
            {
                if (TcpBindingsOverlap(items[index], items[other]))
                {
                    // The first overlapping pair is enough to fail the whole check.
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Two listeners overlap only on the same port. On that port, a wildcard address on either
    /// side, or the same IP text, counts as a clash.
    /// </summary>
    internal static bool TcpBindingsOverlap(GatewayListenerOptions left, GatewayListenerOptions right)
    {
        if (left.Port != right.Port)
        {
            return false;
        }

        return IsAnyAddress(left.BindIp)
               || IsAnyAddress(right.BindIp)
               || string.Equals(left.BindIp.Trim(), right.BindIp.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsAnyAddress(string bindIp)
    {
        return string.Equals(bindIp.Trim(), "0.0.0.0", StringComparison.Ordinal)
               || string.Equals(bindIp.Trim(), "::", StringComparison.Ordinal);
    }

    /// <summary>
    /// Mutates options in place. An SFTP listener whose expected sending application or facility
    /// merely repeats its own name takes the value from an MLLP listener instead.
    /// </summary>
    internal static void InheritOmittedSftpSenderIdentity(GatewayOptions options)
    {
        foreach (SftpBulkFileListenerOptions sftpListener in options.SftpBulkFileListeners)
        {
            // The MLLP source is the first listener with the same HospitalId, ignoring case. If
            // none matches, the first MLLP listener is used, and if there are no MLLP listeners it
            // is null and nothing is copied.
            GatewayListenerOptions? mllpListener = options.Listeners.FirstOrDefault(listener =>
                string.Equals(listener.HospitalId, sftpListener.HospitalId, StringComparison.OrdinalIgnoreCase))
                ?? options.Listeners.FirstOrDefault();

            // For example, an SFTP listener named "LabDrop" whose ExpectedSendingApplication is
            // "labdrop" takes "LIS" from a matching MLLP listener. A blank MLLP value leaves the
            // SFTP value unchanged.
            if (IsSenderIdentityLikeListenerName(sftpListener.ExpectedSendingApplication, sftpListener.Name)
                && !string.IsNullOrWhiteSpace(mllpListener?.ExpectedSendingApplication))
            {
                sftpListener.ExpectedSendingApplication = mllpListener.ExpectedSendingApplication;
            }

            // The facility is handled independently of the application, so only one of the two may
            // be replaced.
            if (IsSenderIdentityLikeListenerName(sftpListener.ExpectedSendingFacility, sftpListener.Name)
                && !string.IsNullOrWhiteSpace(mllpListener?.ExpectedSendingFacility))
            {
                sftpListener.ExpectedSendingFacility = mllpListener.ExpectedSendingFacility;
            }
        }
    }

    /// <summary>
    /// Returns true only when both values are non-blank and equal ignoring case. A blank configured
    /// value therefore never counts as a name echo and is left untouched.
    /// </summary>
    internal static bool IsSenderIdentityLikeListenerName(string configuredValue, string listenerName)
    {
        return !string.IsNullOrWhiteSpace(configuredValue)
               && !string.IsNullOrWhiteSpace(listenerName)
               && string.Equals(configuredValue, listenerName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The same path feeds both the optional JSON configuration source and the ACL hardening call,
    /// so the two always refer to the same file.
    /// </summary>
    internal static string GetMutableConfigurationPath()
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows the file lives under the machine-wide application data folder, typically
            // ProgramData.
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(programData, "ElriTec", "Gateway", "appsettings.json");
        }

        // On every other platform a fixed absolute path under /etc is used.
        return "/etc/elritec/gateway/appsettings.json";
    }

    /// <summary>
    /// Returns the argument that follows the first case-insensitive match of name, or null when
    /// there is none.
    /// </summary>
    internal static string? GetCommandValue(string[] args, string name)
    {
        // The loop stops one before the end, so a flag that is the last argument has no value and
        // yields null instead of reading past the array.
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }

        return null;
    }
}
