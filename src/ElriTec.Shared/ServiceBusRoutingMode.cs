/*
 * Names the supported Service Bus routing modes and works out which entity a message goes to. Only
 * QueuePerHospital builds a per-hospital name, by filling the tenant, hospital and gateway tokens
 * in a format with normalized ids. Every other mode returns the default entity name untouched.
 */
namespace ElriTec.Shared;

public static class ServiceBusRoutingModes
{
    public const string SingleEntity = "SingleEntity";
    public const string QueuePerHospital = "QueuePerHospital";
    public const string Topic = "Topic";

    public static bool IsSupported(string mode)
    {
        return string.Equals(mode, SingleEntity, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mode, QueuePerHospital, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mode, Topic, StringComparison.OrdinalIgnoreCase);
    }
}

public static class ServiceBusEntityResolver
{
    public const string TenantToken = "{tenantId}";
    public const string HospitalToken = "{hospitalId}";
    public const string GatewayToken = "{gatewayId}";

    public static string Resolve(
        string routingMode,
        string defaultEntityName,
        string hospitalQueueNameFormat,
        string tenantId,
        string hospitalId,
        string gatewayId)
    {
        if (!string.Equals(routingMode, ServiceBusRoutingModes.QueuePerHospital, StringComparison.OrdinalIgnoreCase))
        {
            return defaultEntityName;
        }

        // With no format set, the default name serves as the format, so its tokens are still
        // filled in.
        var format = string.IsNullOrWhiteSpace(hospitalQueueNameFormat)
            ? defaultEntityName
            : hospitalQueueNameFormat;
        return ReplaceTokens(format, tenantId, hospitalId, gatewayId);
    }

    private static string ReplaceTokens(string value, string tenantId, string hospitalId, string gatewayId)
    {
        // Tokens match without regard to case, so "{TenantId}" is replaced too.
        return value
            .Replace(TenantToken, Normalize(tenantId), StringComparison.OrdinalIgnoreCase)
            .Replace(HospitalToken, Normalize(hospitalId), StringComparison.OrdinalIgnoreCase)
            .Replace(GatewayToken, Normalize(gatewayId), StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string value)
    {
        // Lowercases the id, turns every character that is not a letter or digit into '-', then
        // collapses runs and trims edge dashes. For example, " North Wing #2 " becomes
        // "north-wing--2" and then "north-wing-2". An id made only of symbols becomes empty.
        var cleaned = new string(value.Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray());
        while (cleaned.Contains("--", StringComparison.Ordinal))
        {
            cleaned = cleaned.Replace("--", "-", StringComparison.Ordinal);
        }

        return cleaned.Trim('-');
    }
}
