/*
 * Runs an embedded ASP.NET Core web server for the enabled API listeners and turns each accepted
 * POST into queued events. ExecuteAsync opens one Kestrel endpoint per distinct address and port
 * and maps one POST route per distinct path. Each route's handler picks the listener whose socket
 * took the connection. HandleAsync then checks the sender address, the API key and the body size,
 * in that order, asks GatewayEventFactory for the events and stores each one in DurableOutbox. A
 * bad payload is answered with 400, and a storage failure with 503 and Retry-After, so the sender
 * can resend.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Serves each enabled vendor API listener: POST to its Path on BindIp:Port, over HTTPS with its
/// server certificate when RequireHttps. A request needs the listener's key in the x-api-key
/// header and an allowed sender address; its body becomes events that are queued before the 202
/// answer.
/// </summary>
public sealed class ApiListenerHostedService(
    IOptions<GatewayOptions> options,
    GatewayEventFactory eventFactory,
    DurableOutbox outbox,
    DurableActivityOutbox activityOutbox,
    ILogger<ApiListenerHostedService> logger) : BackgroundService
{
    public const string ApiKeyHeader = "x-api-key";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listeners = options.Value.ApiListeners.Where(listener => listener.Enabled).ToArray();
        // With no enabled listener no web host is built, and the hosted service simply completes.
        if (listeners.Length == 0)
        {
            return;
        }

        // Setting the content root to the application folder keeps the web host from depending on
        // the process's working directory.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        // The embedded host logs nothing of its own; listener activity is reported only through
        // this service's logger.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Listeners that share an address and port share one endpoint and differ by path.
            foreach (var endpoint in listeners.GroupBy(listener => (BindIp: listener.BindIp.Trim(), listener.Port)))
            {
                // If any listener on the address and port requires HTTPS, the whole endpoint
                // serves HTTPS with the first such listener's certificate, and so do the listeners
                // sharing it.
                var https = endpoint.FirstOrDefault(listener => listener.RequireHttps);
                kestrel.Listen(IPAddress.Parse(endpoint.Key.BindIp), endpoint.Key.Port, listen =>
                {
                    if (https is not null)
                    {
                        // The server certificate is found as the MLLP listener finds its own.
                        listen.UseHttps(MllpListenerHostedService.LoadServerCertificate(new GatewayListenerOptions
                        {
                            ServerCertificateThumbprint = https.ServerCertificateThumbprint,
                            ServerCertificatePath = https.ServerCertificatePath,
                            ServerCertificatePassword = https.ServerCertificatePassword,
                        }));
                    }
                });
            }
        });
        var app = builder.Build();
        // A request goes to the listener on its path whose socket took it, whatever its Host header.
        foreach (var route in listeners.GroupBy(listener => listener.Path.Trim().TrimEnd('/'), StringComparer.OrdinalIgnoreCase))
        {
            // Example: listeners on "/hl7" at ports 8080 and 8443 share one route, and a request
            // arriving on 8443 is handed to the second; a request matching no listener gets 404.
            Delegate handler = (HttpContext context) => route.FirstOrDefault(listener => TookConnection(listener, context.Connection)) is { } listener
                ? HandleAsync(listener, context)
                : Task.FromResult(Results.NotFound());
            app.MapPost(route.First().Path, handler);
        }

        await app.StartAsync(stoppingToken);
        foreach (var listener in listeners)
        {
            logger.LogInformation("Gateway API listener {Listener} started on {Scheme}://{BindIp}:{Port}{Path} for {PayloadType}",
                listener.Name, listener.RequireHttps ? "https" : "http", listener.BindIp, listener.Port, listener.Path, listener.PayloadType);
        }

        // Returns when the stopping token is cancelled or the host shuts down, so ExecuteAsync
        // stays alive as long as the web server runs.
        await app.WaitForShutdownAsync(stoppingToken);
    }

    /// <summary>
    /// The connection's local port is the listener's, and so is its local address unless the
    /// listener is bound to 0.0.0.0.
    /// </summary>
    private static bool TookConnection(ApiListenerOptions listener, ConnectionInfo connection)
        => listener.Port == connection.LocalPort
            && IPAddress.Parse(listener.BindIp.Trim()) is var bindIp && (bindIp.Equals(IPAddress.Any) || bindIp.Equals(connection.LocalIpAddress));

    private async Task<IResult> HandleAsync(ApiListenerOptions listener, HttpContext context)
    {
        var remoteAddress = context.Connection.RemoteIpAddress;
        // Formatted as "address:port", this string is used in the logs and is parsed back by the
        // event factory into the sender address and port of the metadata.
        var remoteEndpoint = remoteAddress is null ? "unknown" : new IPEndPoint(remoteAddress, context.Connection.RemotePort).ToString();
        // The address check comes before the key check, so a sender outside the allowed ranges
        // gets 403 even when it holds a valid key.
        if (remoteAddress is null || !IpAllowlistPolicy.IsAllowed(remoteAddress, listener.AllowedSenderIpRanges))
        {
            logger.LogWarning("Rejected API request from unauthorized sender {RemoteEndpoint} for listener {Listener}", remoteEndpoint, listener.Name);
            return Results.Json(new { error = "Sender address is not allowed." }, statusCode: StatusCodes.Status403Forbidden);
        }

        // A missing header reads as an empty string.
        if (!ApiKeyVerifier.FixedTimeEquals(listener.ApiKey, context.Request.Headers[ApiKeyHeader].ToString()))
        {
            logger.LogWarning("Rejected API request with a missing or wrong key from {RemoteEndpoint} for listener {Listener}", remoteEndpoint, listener.Name);
            return Results.Json(new { error = "API key is missing or invalid." }, statusCode: StatusCodes.Status401Unauthorized);
        }

        // The limit has to be set before the body is read; a body over it makes the copy below
        // throw the 413 that is caught.
        context.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = listener.MaxRequestBytes;
        using var body = new MemoryStream();
        try
        {
            await context.Request.Body.CopyToAsync(body, context.RequestAborted);
        }
        catch (BadHttpRequestException exception) when (exception.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return Results.Json(new { error = $"Request body exceeds {listener.MaxRequestBytes} bytes." }, statusCode: StatusCodes.Status413PayloadTooLarge);
        }

        try
        {
            // The factory builds every event before returning, so a payload it rejects leaves
            // nothing queued.
            var healthcareEvents = eventFactory.Create(listener, body.ToArray(), remoteEndpoint);
            foreach (var healthcareEvent in healthcareEvents)
            {
                if (!await outbox.TryEnqueueAsync(healthcareEvent, context.RequestAborted))
                {
                    // Resending a payload gives the same event ids, so an id that is already
                    // queued or sent is only reported as non-billable duplicate activity, and its
                    // id is still listed in the 202 answer.
                    await activityOutbox.RecordAsync(healthcareEvent, "duplicate", billable: false, context.RequestAborted);
                }
            }

            logger.LogInformation("Queued {EventCount} event(s) from API listener {Listener} sender {RemoteEndpoint}", healthcareEvents.Count, listener.Name, remoteEndpoint);
            return Results.Json(new { eventIds = healthcareEvents.Select(healthcareEvent => healthcareEvent.EventId) }, statusCode: StatusCodes.Status202Accepted);
        }
        catch (InvalidDataException exception)
        {
            logger.LogWarning(exception, "Rejected API payload from {RemoteEndpoint} for listener {Listener}", remoteEndpoint, listener.Name);
            return Results.Json(new { error = exception.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (GatewayStorageUnavailableException exception)
        {
            logger.LogError(exception, "Rejected API payload from {RemoteEndpoint} because durable storage is unavailable", remoteEndpoint);
            // Events stored before the failure are recognised as duplicates by their ids when the
            // sender resends after the 60 seconds.
            context.Response.Headers.RetryAfter = "60";
            return Results.Json(new { error = "Gateway durable storage unavailable; retry later." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
