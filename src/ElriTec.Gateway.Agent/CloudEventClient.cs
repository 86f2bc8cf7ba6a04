/*
 * Sends the gateway's cloud requests: events, heartbeats and activity batches, plus fetching the
 * update manifest and entitlement and asking for direct Service Bus delivery authorization. Every
 * request carries the gateway id, API key and a tenant id header. Each response goes through one
 * logging step, which records rejections with a hash fingerprint of the key and at most 500
 * characters of the body. CloudActivitySendResult lets callers judge whether a failed batch is
 * worth retrying and when. DirectDeliveryAuthorizationLease caches each authorization until just
 * before it expires, so later events for the same destination and message type reuse it.
 */
using System.Net;
using System.Net.Http.Json;
using ElriTec.Shared;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;

namespace ElriTec.Gateway.Agent;

public sealed class CloudEventClient(HttpClient httpClient, IOptions<GatewayOptions> options, ILogger<CloudEventClient> logger)
{
    public async Task<GatewayUpdateManifest?> GetUpdateManifestAsync(CancellationToken cancellationToken)
    {
        // No endpoint means updates are not configured, so no request is made.
        if (options.Value.UpdateManifestEndpoint is null)
        {
            return null;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, options.Value.UpdateManifestEndpoint);
        request.Headers.Add("x-elritec-gateway-id", options.Value.GatewayId);
        request.Headers.Add("x-elritec-api-key", options.Value.ApiKey);
        request.Headers.Add("x-elritec-tenant-id", options.Value.TenantId);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        // Logging comes before the status checks, so a failing body is recorded before
        // EnsureSuccessStatusCode throws; a 204 means no update is offered.
        await LogRejectedCloudResponseAsync("update-manifest", response, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GatewayUpdateManifest>(cancellationToken);
    }

    /// <summary>
    /// Asks the licence endpoint beside the events endpoint for the signed entitlement; a refusal
    /// gives null.
    /// </summary>
    public async Task<GatewayEntitlementDocument?> GetEntitlementAsync(CancellationToken cancellationToken)
    {
        // Relative resolution replaces the base's last path segment unless it ends in a slash:
        // /api/events resolves to /api/entitlement, but /api/events/ resolves to
        // /api/events/entitlement.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(options.Value.CloudEndpoint, "entitlement"));
        request.Headers.Add("x-elritec-gateway-id", options.Value.GatewayId);
        request.Headers.Add("x-elritec-api-key", options.Value.ApiKey);
        request.Headers.Add("x-elritec-tenant-id", options.Value.TenantId);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        await LogRejectedCloudResponseAsync("entitlement", response, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<GatewayEntitlementDocument>(cancellationToken)
            : null;
    }

    public async Task<bool> TrySendAsync(HealthcareEvent healthcareEvent, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Value.CloudEndpoint)
        {
            Content = JsonContent.Create(healthcareEvent)
        };
        request.Headers.Add("x-elritec-gateway-id", options.Value.GatewayId);
        request.Headers.Add("x-elritec-api-key", options.Value.ApiKey);
        // Here the tenant header comes from the event rather than the options, and the event id is
        // the idempotency key, so a resend of one event carries the same key.
        request.Headers.Add("x-elritec-tenant-id", healthcareEvent.TenantId);
        request.Headers.Add("Idempotency-Key", healthcareEvent.EventId);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        await LogRejectedCloudResponseAsync("event", response, cancellationToken);
        // A rejection returns false; transport failures and cancellation from SendAsync are not
        // caught.
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> TrySendHeartbeatAsync(GatewayHeartbeat heartbeat, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Value.CloudHeartbeatEndpoint)
        {
            Content = JsonContent.Create(heartbeat)
        };
        request.Headers.Add("x-elritec-gateway-id", options.Value.GatewayId);
        request.Headers.Add("x-elritec-api-key", options.Value.ApiKey);
        request.Headers.Add("x-elritec-tenant-id", heartbeat.TenantId);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        await LogRejectedCloudResponseAsync("heartbeat", response, cancellationToken);
        return response.IsSuccessStatusCode;
    }


    public async Task<CloudActivitySendResult> TrySendActivityBatchAsync(IReadOnlyList<GatewayEventActivity> activities, CancellationToken cancellationToken)
    {
        // An empty batch sends nothing and counts as accepted.
        if (activities.Count == 0) return CloudActivitySendResult.Accepted;
        // Trimming first keeps a single separator: both /activity and /activity/ become
        // /activity/batch.
        var endpoint = new Uri(options.Value.CloudActivityEndpoint.ToString().TrimEnd('/') + "/batch");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new GatewayActivityBatch(activities))
        };
        request.Headers.Add("x-elritec-gateway-id", options.Value.GatewayId);
        request.Headers.Add("x-elritec-api-key", options.Value.ApiKey);
        // The tenant header comes from the first activity only, so a batch is expected to hold a
        // single tenant's activities.
        request.Headers.Add("x-elritec-tenant-id", activities[0].TenantId);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        await LogRejectedCloudResponseAsync("activity", response, cancellationToken);
        // A Retry-After delay is used as given; a Retry-After date becomes the time left from now,
        // which is negative once that date has passed; with no header the result is null.
        var retryAfter = response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;
        return new CloudActivitySendResult(response.IsSuccessStatusCode, response.StatusCode, retryAfter);
    }

    public async Task<GatewayDeliveryAuthorizationResponse?> AuthorizeDirectDeliveryAsync(GatewayDeliveryAuthorizationRequest authorization, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Value.CloudDeliveryAuthorizationEndpoint)
        {
            Content = JsonContent.Create(authorization)
        };
        request.Headers.Add("x-elritec-gateway-id", options.Value.GatewayId);
        request.Headers.Add("x-elritec-api-key", options.Value.ApiKey);
        request.Headers.Add("x-elritec-tenant-id", authorization.TenantId);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        await LogRejectedCloudResponseAsync("direct-delivery-authorization", response, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<GatewayDeliveryAuthorizationResponse>(cancellationToken)
            : null;
    }

    private async Task LogRejectedCloudResponseAsync(string operation, HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NoContent)
        {
            return;
        }

        var responseBody = await ReadResponseDetailsAsync(response, cancellationToken);
        // The key itself is never written; its fingerprint lets a log entry be matched against a
        // known key.
        logger.LogWarning(
            "Cloud {Operation} request rejected with HTTP {StatusCode}. tenantId={TenantId} gatewayId={GatewayId} apiKeyFingerprint={ApiKeyFingerprint} endpoint={Endpoint} response={Response}",
            operation,
            (int)response.StatusCode,
            options.Value.TenantId,
            options.Value.GatewayId,
            Fingerprint(options.Value.ApiKey),
            response.RequestMessage?.RequestUri,
            responseBody);
    }

    private static async Task<string> ReadResponseDetailsAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.Content is null)
        {
            return string.Empty;
        }

        // Line breaks become spaces so the body stays on one log line, and a 1,200-character error
        // page keeps only its first 500 characters.
        var body = (await response.Content.ReadAsStringAsync(cancellationToken)).ReplaceLineEndings(" ").Trim();
        return body.Length <= 500 ? body : body[..500];
    }

    private static string Fingerprint(string secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            return "empty";
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        // Keeps the first 12 of the 64 hex digits of the SHA-256 digest; a blank key logs as
        // "empty".
        return Convert.ToHexString(bytes).ToLowerInvariant()[..12];
    }
}

public sealed record CloudActivitySendResult(bool Succeeded, HttpStatusCode StatusCode, TimeSpan? RetryAfter)
{
    /// <summary>
    /// Only 408, 429, 500, 502, 503 and 504 count as transient; the answer depends on the status
    /// alone, so 400 or 401 is not retryable.
    /// </summary>
    public bool IsTransient => StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
        or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;
    public static CloudActivitySendResult Accepted { get; } = new(true, HttpStatusCode.Accepted, null);
}

public sealed class DirectDeliveryAuthorizationLease(CloudEventClient cloud, ILogger<DirectDeliveryAuthorizationLease> logger)
{
    /// <summary>
    /// Maps each destination, hospital and message-type key to the expiry of its grant.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _leases = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// A lease within 5 seconds of expiry counts as expired, so a send does not begin on a grant
    /// that is about to lapse.
    /// </summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(5);

    public async Task<bool> EnsureAuthorizedAsync(HealthcareEvent healthcareEvent, string namespaceHost, string entityName, CancellationToken cancellationToken)
    {
        // The metadata message type is used when present and the event type otherwise, so grants
        // are held per message type.
        var eventType = string.IsNullOrWhiteSpace(healthcareEvent.Metadata.MessageType) ? healthcareEvent.EventType : healthcareEvent.Metadata.MessageType!;
        var key = $"{namespaceHost}|{entityName}|{healthcareEvent.HospitalId}|{eventType}";
        if (HasUsableLease(key)) return true;

        // One semaphore serializes refreshes for all keys. The wait sits outside the try, so a
        // cancelled wait never releases a slot it did not take.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // The recheck lets callers queued behind a refresh for the same key reuse its result
            // instead of each calling the cloud.
            if (HasUsableLease(key)) return true;
            var response = await cloud.AuthorizeDirectDeliveryAsync(
                new GatewayDeliveryAuthorizationRequest(
                    TenantId: healthcareEvent.TenantId,
                    HospitalId: healthcareEvent.HospitalId,
                    GatewayId: healthcareEvent.GatewayId,
                    DeliveryMode: "AzureServiceBus",
                    NamespaceHost: namespaceHost,
                    EntityName: entityName,
                    EventType: eventType),
                cancellationToken);
            // A null response, a refusal, or a grant expiring within the skew all deny; nothing is
            // cached, so the next event asks again.
            if (response is not { Authorized: true } || response.ExpiresAtUtc <= DateTimeOffset.UtcNow.Add(RefreshSkew))
            {
                logger.LogWarning("Direct Azure Service Bus delivery denied for tenant {TenantId}, hospital {HospitalId}, namespace {NamespaceHost}, entity {EntityName}", healthcareEvent.TenantId, healthcareEvent.HospitalId, namespaceHost, entityName);
                return false;
            }
            _leases[key] = response.ExpiresAtUtc;
            return true;
        }
        finally { _refreshLock.Release(); }
    }

    /// <summary>
    /// With the 5-second skew, a lease expiring at 12:00:10 is usable at 12:00:04 but not at
    /// 12:00:06, because 12:00:11 is past the expiry.
    /// </summary>
    private bool HasUsableLease(string key)
        => _leases.TryGetValue(key, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow.Add(RefreshSkew);
}
