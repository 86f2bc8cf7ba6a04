/*
 * Picks the gateway's delivery client. Create reads the configured delivery mode and resolves the
 * matching client from the service provider, which throws if that client type isn't registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ElriTec.Gateway.Agent;

public sealed record OutboxReleaseResult(string EventId, int Attempts, bool Failed);
/// <summary>
/// Defaults describe a fresh state: zero attempts, empty error text and no attempt time.
/// </summary>
public sealed record RetryState(int Attempts = 0, string LastError = "", DateTimeOffset? LastAttemptUtc = null);

public sealed class EventDeliveryClientFactory
{
    private readonly IOptions<GatewayOptions> options;
    private readonly IServiceProvider services;    
    public EventDeliveryClientFactory(IOptions<GatewayOptions> options, IServiceProvider services)
    {
        this.options = options;
        this.services = services;
    }


    public EventDeliveryClient Create()
    {

        // Matching ignores case, so "AzureBlobStorage" and "azureblobstorage" pick the same
        // client.
        switch (options.Value.DeliveryMode.ToLowerInvariant())
        {
            case "elriteccloud":
                return services.GetRequiredService<ElriTecCloudDeliveryClient>();
            case "azureservicebus":
                return services.GetRequiredService<AzureServiceBusDeliveryClient>();
            // This combined mode resolves the same Service Bus client as plain azureservicebus.
            case "azureservicebusandblobstorage":
                return services.GetRequiredService<AzureServiceBusDeliveryClient>();
            case "azureblobstorage":
                return services.GetRequiredService<AzureBlobStorageDeliveryClient>();
            default:
                throw new InvalidOperationException($"Unsupported gateway delivery mode '{options.Value.DeliveryMode}'.");
        }
    }
}
