/*
 * Periodically checks that a signed entitlement is present and valid, without ever interrupting
 * message processing. ExecuteAsync runs CheckAsync, logs any failure, and waits
 * EntitlementCheckIntervalMinutes before the next round until the service stops. CheckAsync
 * fetches the document from the cloud client, reads the public key from an embedded resource and
 * hands the decoded payload and signature to GatewayEntitlementVerifier along with the grace
 * period. Every outcome ends in a log entry only.
 */
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// The licence server's answer: the entitlement JSON and its RSA-PSS signature, both base64.
/// </summary>
public sealed record GatewayEntitlementDocument(string Payload, string Signature);

/// <summary>
/// Every EntitlementCheckIntervalMinutes, fetches the signed entitlement and verifies it against
/// the maker's public key shipped inside the agent. Whatever the outcome, only the log reports it:
/// clinical message processing never stops for licensing.
/// </summary>
public sealed class GatewayEntitlementHostedService(
    IOptions<GatewayOptions> options,
    CloudEventClient cloud,
    ILogger<GatewayEntitlementHostedService> logger) : BackgroundService
{
    private const string PublicKeyResource = "ElriTec.Gateway.Agent.entitlement-public-key.pem";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "Gateway entitlement is not verified: the check failed. Clinical message processing remains available.");
            }

            // Cancelling the stopping token during this wait throws and ends ExecuteAsync.
            await Task.Delay(TimeSpan.FromMinutes(options.Value.EntitlementCheckIntervalMinutes), stoppingToken);
        }
    }

    private async Task CheckAsync(CancellationToken cancellationToken)
    {
        var document = await cloud.GetEntitlementAsync(cancellationToken);
        if (document is null)
        {
            logger.LogWarning("Gateway entitlement is not verified: the licence server refused the request. Clinical message processing remains available while administrators resolve licensing.");
            return;
        }

        using var keyStream = typeof(GatewayEntitlementHostedService).Assembly.GetManifestResourceStream(PublicKeyResource);
        if (keyStream is null)
        {
            logger.LogWarning("Gateway entitlement is not verified: this build carries no entitlement public key. Clinical message processing remains available.");
            return;
        }

        var publicKeyPem = await new StreamReader(keyStream).ReadToEndAsync(cancellationToken);
        var status = GatewayEntitlementVerifier.Verify(
            Convert.FromBase64String(document.Payload),
            Convert.FromBase64String(document.Signature),
            publicKeyPem,
            DateTimeOffset.UtcNow,
            TimeSpan.FromDays(options.Value.EntitlementGracePeriodDays));
        // Only an active entitlement outside its grace period is logged as information; one in
        // grace or inactive logs the verifier's reason as a warning.
        if (status.Active && !status.InGracePeriod)
        {
            logger.LogInformation("Gateway entitlement {LicenseId} verified until {ExpiresAt}", status.Entitlement?.LicenseId, status.Entitlement?.ExpiresAt);
        }
        else
        {
            logger.LogWarning("Gateway entitlement is not fully verified: {Reason}", status.Reason);
        }
    }
}
