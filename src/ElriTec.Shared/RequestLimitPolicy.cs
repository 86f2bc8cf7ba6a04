/*
 * Maps a request path to a body size limit by case-insensitive prefix, testing the gateway,
 * control-plane and logic-apps prefixes in that order.
 */
namespace ElriTec.Shared;

public sealed record RequestBodySizeLimits(
    long GatewayMaxBytes,
    long ControlPlaneMaxBytes,
    long LogicAppsMaxBytes);

public static class RequestLimitPolicy
{
    public static long? GetMaxBodyBytes(string path, RequestBodySizeLimits limits)
    {
        if (path.StartsWith("/gateway", StringComparison.OrdinalIgnoreCase))
        {
            return limits.GatewayMaxBytes;
        }

        if (path.StartsWith("/control-plane", StringComparison.OrdinalIgnoreCase))
        {
            return limits.ControlPlaneMaxBytes;
        }

        if (path.StartsWith("/logicapps", StringComparison.OrdinalIgnoreCase))
        {
            return limits.LogicAppsMaxBytes;
        }

        // Null tells the caller that no limit from these settings applies to the path.
        return null;
    }
}
