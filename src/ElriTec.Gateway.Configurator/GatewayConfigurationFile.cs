/*
 * Wraps GatewayOptions under a Gateway property, defaulting to a new instance.
 */
namespace ElriTec.Gateway.Configurator;

internal sealed class GatewayConfigurationFile
{
    public GatewayOptions Gateway { get; set; } = new();
}
