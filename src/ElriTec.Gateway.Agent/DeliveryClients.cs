using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Mode 2: posts the event to the Elritec Cloud API. With RALNODEX SFTP enabled (ElritecCloud
/// profile only), an event the cloud accepted is also uploaded to the RALNODEX SFTP server; both
/// steps are idempotent, so a retry after a failed upload does not duplicate the cloud event.
/// </summary>
public sealed class ElriTecCloudDeliveryClient(
    CloudEventClient cloud,
    RalnodexSftpDeliveryClient ralnodexSftp,
    IOptions<GatewayOptions> options) : EventDeliveryClient
{
    public string Name => "ElriTecCloud";

    public async Task<bool> TrySendAsync(HealthcareEvent healthcareEvent, CancellationToken cancellationToken)
    {
        return await cloud.TrySendAsync(healthcareEvent, cancellationToken)
            && (!options.Value.RalnodexSftp.Enabled || await ralnodexSftp.TrySendAsync(healthcareEvent, cancellationToken));
    }
}

/// <summary>
/// Mode 1b: the archive JSON blob is the delivery; an event whose upload failed stays queued.
/// </summary>
public sealed class AzureBlobStorageDeliveryClient(BlobArchiveClient blobArchive) : EventDeliveryClient
{
    public string Name => "AzureBlobStorage";

    public async Task<bool> TrySendAsync(HealthcareEvent healthcareEvent, CancellationToken cancellationToken)
    {
        return await blobArchive.TryArchiveAsync(healthcareEvent, cancellationToken) is not null;
    }
}
