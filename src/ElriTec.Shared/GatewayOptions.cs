/*
 * Plain option classes with default values and no behavior of their own. GatewayOptions is the
 * root: besides its own scalar settings it holds three lists of listener definitions (TCP, SFTP
 * bulk file, HTTP API) and one nested SFTP delivery block. Each nested class is a separate sealed
 * type, so a change to one listener kind's defaults leaves the others untouched. Properties that
 * take init can be set only while the object is created. Properties that take set stay writable
 * afterward, which mostly means secrets, certificate passwords and endpoints.
 */
using ElriTec.Shared;
using System.Collections.Generic;
using System;

namespace ElriTec.Shared;

/// <summary>
/// Root settings object. Every list property starts as an empty collection and every nested object
/// starts as a new instance, so a freshly created GatewayOptions has no null collections unless one
/// is explicitly assigned null.
/// </summary>
public sealed class GatewayOptions
{
    public string DeploymentProfile { get; init; } = "CustomerCloud";
    public string TenantId { get; init; } = string.Empty;
    public string HospitalId { get; init; } = string.Empty;
    public string DeploymentModel { get; init; } = "SingleFacility";
    public List<GatewayFacility> Facilities { get; init; } = [];
    public string GatewayId { get; init; } = string.Empty;
    public string DeliveryMode { get; init; } = "AzureServiceBus";
    /// <summary>
    /// All four cloud endpoints default to absolute Uri values, so each is non-null from the start.
    /// Unlike UpdateManifestEndpoint, none of them needs a null check before use.
    /// </summary>
    public Uri CloudEndpoint { get; set; } = new("https://www.elritec.example/gateway/events");
    public Uri CloudHeartbeatEndpoint { get; set; } = new("https://www.elritec.example/gateway/heartbeat");
    public Uri CloudActivityEndpoint { get; set; } = new("https://www.elritec.example/gateway/activity");
    public Uri CloudDeliveryAuthorizationEndpoint { get; set; } = new("https://www.elritec.example/gateway/delivery-authorization");
    public string ApiKey { get; set; } = string.Empty;
    /// <summary>
    /// Unlike most properties here, the client certificate and Service Bus credential fields use
    /// set instead of init, so they can be reassigned after the object is built. So do the cloud
    /// endpoints and the other secrets, which the agent normalizes and unprotects after binding.
    /// </summary>
    public string ClientCertificateThumbprint { get; set; } = string.Empty;
    public string ClientCertificatePath { get; set; } = string.Empty;
    public string ClientCertificatePassword { get; set; } = string.Empty;
    public string ServiceBusConnectionString { get; set; } = string.Empty;
    public string ServiceBusNamespaceHost { get; set; } = string.Empty;
    public string ServiceBusSharedAccessKeyName { get; set; } = string.Empty;
    public string ServiceBusCredentialFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, with no default, so it stays null until a value is assigned. The other Service Bus
    /// credential strings fall back to empty strings instead.
    /// </summary>
    public DateTimeOffset? ServiceBusCredentialUpdatedAt { get; set; }
    public string ServiceBusQueueOrTopicName { get; init; } = string.Empty;
    public string ServiceBusRoutingMode { get; init; } = "SingleEntity";
    /// <summary>
    /// A format string with brace placeholders. Nothing in this file replaces them, so whatever
    /// consumes this value must perform the substitution itself.
    /// </summary>
    public string ServiceBusHospitalQueueNameFormat { get; init; } = "{tenantId}-{hospitalId}-hl7-events";
    /// <summary>
    /// Read only by the agent. Managed identity replaces the connection string with an Azure AD
    /// credential for ServiceBusNamespaceHost; the tracking topic is left unset (no tracking
    /// message) unless named.
    /// </summary>
    public bool ServiceBusUseManagedIdentity { get; init; }
    public string ServiceBusManagedIdentityClientId { get; init; } = string.Empty;
    public string ServiceBusTrackingTopicName { get; init; } = string.Empty;
    /// <summary>
    /// Given in seconds. The default of 30 is a plain integer, and no lower or upper bound is
    /// enforced here.
    /// </summary>
    public int ServiceBusTryTimeoutSeconds { get; init; } = 30;
    public bool RalnodexCompatibilityMode { get; init; }
    public string BlobArchiveContainerUrl { get; set; } = string.Empty;
    public string BlobArchivePath { get; init; } = string.Empty;
    public string OutboxPath { get; init; } = @"C:\ProgramData\ElriTec\Gateway\outbox";
    /// <summary>
    /// The L suffix makes the product a long. With the defaults, 512 × 1024 × 1024 = 536,870,912
    /// bytes, which is 512 MiB.
    /// </summary>
    public long MinimumFreeDiskSpaceBytes { get; init; } = 512L * 1024 * 1024;
    public string LogPath { get; init; } = @"C:\ProgramData\ElriTec\Gateway\logs";
    public int LogRetentionDays { get; init; } = 14;
    public int SendBatchSize { get; init; } = 100;
    public int DeliveryWorkerCount { get; init; } = 8;
    public int ActivityWorkerCount { get; init; } = 2;
    /// <summary>
    /// Given in minutes, while the retry delays below are in seconds. Keep the units straight when
    /// comparing, for example 15 minutes against a 300-second maximum retry delay.
    /// </summary>
    public int ProcessingClaimTimeoutMinutes { get; init; } = 15;
    /// <summary>
    /// The base delay and the maximum delay are independent integers. Nothing here checks that the
    /// base (5) stays at or below the maximum (300), so a configuration can set them in either
    /// order.
    /// </summary>
    public int RetryBaseDelaySeconds { get; init; } = 5;
    public int RetryMaxDelaySeconds { get; init; } = 300;
    public int MaxDeliveryAttempts { get; init; } = 25;
    public int MaxActivityDeliveryAttempts { get; init; } = 25;
    public int HeartbeatIntervalSeconds { get; init; } = 30;
    public int SentRetentionDays { get; init; } = 7;
    public int CleanupIntervalMinutes { get; init; } = 60;
    public bool EnableUpdateCheck { get; init; }
    public bool AutoInstallUpdates { get; init; }
    public int UpdateCheckIntervalMinutes { get; init; } = 360;
    /// <summary>
    /// Has no default, so it is null unless assigned. EnableUpdateCheck defaults to false, which
    /// means update checks are off by default regardless of this value.
    /// </summary>
    public Uri? UpdateManifestEndpoint { get; set; }
    public int EntitlementGracePeriodDays { get; init; } = 14;
    public int EntitlementCheckIntervalMinutes { get; init; } = 360;
    /// <summary>
    /// Holds the TCP-style listener definitions. Each entry carries its own HospitalId, port and
    /// sender filters, independent of the top-level HospitalId.
    /// </summary>
    public List<GatewayListenerOptions> Listeners { get; init; } = [];
    public List<SftpBulkFileListenerOptions> SftpBulkFileListeners { get; init; } = [];
    public List<ApiListenerOptions> ApiListeners { get; init; } = [];
    /// <summary>
    /// This is always a non-null instance by default, so callers can read RalnodexSftp.Enabled without
    /// a null check.
    /// </summary>
    public RalnodexSftpDeliveryOptions RalnodexSftp { get; init; } = new();
}

/// <summary>
/// Options for outbound SFTP delivery. Enabled defaults to false, so an instance created with all
/// defaults describes delivery that is switched off.
/// </summary>
public sealed class RalnodexSftpDeliveryOptions
{
    public bool Enabled { get; init; }
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; } = 22;
    public string Username { get; init; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string PrivateKeyPath { get; init; } = string.Empty;
    public string PrivateKeyPassphrase { get; set; } = string.Empty;
    /// <summary>
    /// An empty string by default. Any host key pinning therefore depends on this being set
    /// explicitly.
    /// </summary>
    public string HostKeySha256 { get; init; } = string.Empty;
    public string InboundPath { get; init; } = "/inbound";
    public bool HospitalScopedPaths { get; init; }
    public string QuarantinePath { get; init; } = "/quarantine";
    public bool QuarantineUnmatched { get; init; }
    /// <summary>
    /// Starts empty. Priority on each route is a plain int with a default of 0, so routes that
    /// never set it all share the same priority.
    /// </summary>
    public List<RalnodexSftpRouteOptions> Routes { get; init; } = [];
}

/// <summary>
/// A single delivery route. Its six match lists all start empty, and DestinationPath defaults to an
/// empty string.
/// </summary>
public sealed class RalnodexSftpRouteOptions
{
    public string Name { get; init; } = string.Empty;
    public int Priority { get; init; }
    public string DestinationPath { get; init; } = string.Empty;
    public List<string> PayloadTypes { get; init; } = [];
    public List<string> EventTypes { get; init; } = [];
    public List<string> FileExtensions { get; init; } = [];
    public List<string> ListenerNames { get; init; } = [];
    public List<string> X12TransactionSets { get; init; } = [];
}

/// <summary>
/// Options for the HTTP API listener. Enabled defaults to false, so a definition with all defaults
/// describes an inactive listener.
/// </summary>
public sealed class ApiListenerOptions
{
    public bool Enabled { get; init; }
    public string Name { get; init; } = "vendor-api";
    public string HospitalId { get; init; } = string.Empty;
    public string BindIp { get; init; } = "0.0.0.0";
    public int Port { get; init; } = 10443;
    public string Path { get; init; } = "/api/v1/events";
    public string ApiKey { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list of range strings. The format and matching rules for these ranges are
    /// not defined in this class.
    /// </summary>
    public List<string> AllowedSenderIpRanges { get; init; } = [];
    public string PayloadType { get; init; } = "HL7";
    public string CustomEventType { get; init; } = "VendorData";
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes, which is 10 MiB per request by default.
    /// </summary>
    public long MaxRequestBytes { get; init; } = 10L * 1024 * 1024;
    public List<string> AllowedMessageTypes { get; init; } = [];
    public string? ExpectedSendingApplication { get; init; }
    public string? ExpectedSendingFacility { get; init; }
    /// <summary>
    /// HTTPS defaults to on for the API listener. By contrast, RequireTls on
    /// GatewayListenerOptions defaults to off.
    /// </summary>
    public bool RequireHttps { get; init; } = true;
    public string ServerCertificateThumbprint { get; init; } = string.Empty;
    public string ServerCertificatePath { get; init; } = string.Empty;
    public string ServerCertificatePassword { get; set; } = string.Empty;
}

/// <summary>
/// TCP listener settings. It has no Enabled flag, unlike the API and SFTP listener classes, and its
/// default Port is 10141 rather than the API listener's 10443.
/// </summary>
public sealed class GatewayListenerOptions
{
    public string Name { get; init; } = "adt-feed";
    public string HospitalId { get; init; } = string.Empty;
    public string BindIp { get; init; } = "0.0.0.0";
    public int Port { get; init; } = 10141;
    public int MaxConcurrentConnections { get; init; } = 50;
    public int IdleTimeoutSeconds { get; init; } = 120;
    /// <summary>
    /// 256 × 1024 = 262,144 bytes per frame. This is an int product, unlike the long byte limits
    /// elsewhere in the file.
    /// </summary>
    public int MaxFrameBytes { get; init; } = 256 * 1024;
    public List<string> AllowedSenderIpRanges { get; init; } = [];
    public List<string> AllowedMessageTypes { get; init; } = [];
    public string? ExpectedSendingApplication { get; init; }
    public string? ExpectedSendingFacility { get; init; }
    public bool RequireTls { get; init; }
    public string ServerCertificateThumbprint { get; init; } = string.Empty;
    public string ServerCertificatePath { get; init; } = string.Empty;
    public string ServerCertificatePassword { get; set; } = string.Empty;
    public bool RequireClientCertificate { get; init; }
    /// <summary>
    /// RequireClientCertificate defaults to false and this list starts empty, so client certificate
    /// checks are off unless both are configured.
    /// </summary>
    public List<string> AllowedClientCertificateThumbprints { get; init; } = [];
}

/// <summary>
/// A polled SFTP source of bulk files. It mirrors the Service Bus destination fields of
/// GatewayOptions so a listener can carry its own destination. Enabled defaults to false.
/// </summary>
public sealed class SftpBulkFileListenerOptions
{
    public string Name { get; init; } = "bulk-files";
    public bool Enabled { get; init; }
    public string HospitalId { get; init; } = string.Empty;
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; } = 22;
    public string Username { get; init; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string PrivateKeyPath { get; init; } = string.Empty;
    public string PrivateKeyPassphrase { get; set; } = string.Empty;
    public string HostKeySha256 { get; init; } = string.Empty;
    public string InboundPath { get; init; } = "/inbound";
    public string ProcessingPath { get; init; } = "/processing";
    public string ArchivePath { get; init; } = "/archive";
    public string ErrorPath { get; init; } = "/error";
    /// <summary>
    /// Defaults to a single pattern matching the .hl7 extension. Assigning a new list replaces that
    /// default rather than adding to it.
    /// </summary>
    public List<string> FilePatterns { get; init; } = ["*.hl7"];
    public string PayloadType { get; init; } = "HL7";
    public string CustomEventType { get; init; } = "VendorData";
    /// <summary>
    /// This defaults to true. The Service Bus fields below this line all default to empty strings,
    /// or to "SingleEntity" and the same queue-name format as GatewayOptions.
    /// </summary>
    public bool UseDefaultServiceBusDestination { get; init; } = true;
    public string ServiceBusConnectionString { get; set; } = string.Empty;
    public string ServiceBusNamespaceHost { get; init; } = string.Empty;
    public string ServiceBusSharedAccessKeyName { get; init; } = string.Empty;
    public string ServiceBusCredentialFingerprint { get; init; } = string.Empty;
    public DateTimeOffset? ServiceBusCredentialUpdatedAt { get; init; }
    public string ServiceBusQueueOrTopicName { get; init; } = string.Empty;
    public string ServiceBusRoutingMode { get; init; } = "SingleEntity";
    public string ServiceBusHospitalQueueNameFormat { get; init; } = "{tenantId}-{hospitalId}-hl7-events";
    public int PollIntervalSeconds { get; init; } = 30;
    /// <summary>
    /// Given in seconds, separate from PollIntervalSeconds (default 30). With the defaults, a file
    /// must be stable for 10 seconds and is checked every 30 seconds.
    /// </summary>
    public int StableFileSeconds { get; init; } = 10;
    /// <summary>
    /// 100 × 1024 × 1024 = 104,857,600 bytes, which is 100 MiB per file. Separately,
    /// MaxMessagesPerFile caps the count at 10,000.
    /// </summary>
    public long MaxFileBytes { get; init; } = 100L * 1024 * 1024;
    public int MaxMessagesPerFile { get; init; } = 10_000;
    public List<string> AllowedMessageTypes { get; init; } = [];
    /// <summary>
    /// Unlike the matching properties on the other two listener classes, these two use set, so they
    /// can be changed after construction. Null means no value was given.
    /// </summary>
    public string? ExpectedSendingApplication { get; set; }
    public string? ExpectedSendingFacility { get; set; }
}
