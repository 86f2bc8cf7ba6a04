namespace ElriTec.Shared;

/// <summary>
/// Gateway delivery modes. DirectAzure = data flows directly to the customer's
/// Service Bus (1a), Blob Storage (1b) or both (1c). Cloud = sends through Elritec (Mode 2).
/// </summary>
public static class GatewayDeliveryModes
{
    /// <summary>Mode 2 — gateway sends ADT events through the Elritec Cloud API.</summary>
    public const string ElriTecCloud = "ElriTecCloud";

    /// <summary>Mode 1a — gateway sends directly to customer's Azure Service Bus.</summary>
    public const string AzureServiceBus = "AzureServiceBus";

    /// <summary>Mode 1b — gateway sends archive JSON directly to customer's Azure Blob Storage.</summary>
    public const string AzureBlobStorage = "AzureBlobStorage";

    /// <summary>Mode 1c — gateway sends ADT events directly to Service Bus and archive JSON directly to Blob Storage.</summary>
    public const string AzureServiceBusAndBlobStorage = "AzureServiceBusAndBlobStorage";

    /// <summary>
    /// All mode checks ignore case but not whitespace, so " Cloud" or a trailing space is
    /// unsupported.
    /// </summary>
    public static bool IsSupported(string? mode) =>
        Is(mode, ElriTecCloud) || Is(mode, AzureServiceBus) || Is(mode, AzureBlobStorage) || Is(mode, AzureServiceBusAndBlobStorage);

    public static bool UsesServiceBus(string? mode) =>
        Is(mode, AzureServiceBus) || Is(mode, AzureServiceBusAndBlobStorage);

    public static bool UsesBlobStorage(string? mode) =>
        Is(mode, AzureBlobStorage) || Is(mode, AzureServiceBusAndBlobStorage);

    public static bool IsCloud(string? mode) => Is(mode, ElriTecCloud);

    /// <summary>
    /// Blob-only mode counts as direct Azure but does not require a client certificate, because
    /// RequiresGatewayClientCertificate checks only cloud and Service Bus.
    /// </summary>
    public static bool IsDirectAzure(string? mode) => UsesServiceBus(mode) || UsesBlobStorage(mode);

    public static bool RequiresGatewayClientCertificate(string? mode) =>
        IsCloud(mode) || UsesServiceBus(mode);

    private static bool Is(string? value, string expected) =>
        string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
}
