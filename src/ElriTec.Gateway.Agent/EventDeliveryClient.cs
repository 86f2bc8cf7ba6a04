/*
 * Defines a named sender that tries to deliver a healthcare event.
 */
using System.Net.Http.Json;
using ElriTec.Shared;

namespace ElriTec.Gateway.Agent;

public interface EventDeliveryClient
{
    string Name { get; }
    Task<bool> TrySendAsync(HealthcareEvent healthcareEvent, CancellationToken cancellationToken);
}
