/*
 * Defines the deployment modes and profile names, and decides which hospitals a gateway may serve.
 * GatewayFacilityPolicy.Validate checks the mode, the primary hospital and the facility list,
 * returning the first error or null. AuthorizedHospitalIds turns the same inputs into the set of
 * allowed hospital IDs that ValidateInterfaceHospital checks against. Hospital IDs are trimmed and
 * compared ignoring case, and disabled facilities are skipped wherever a facility list is read.
 */
namespace ElriTec.Shared;

/// <summary>Facility scope for one client-owned gateway installation.</summary>
public static class GatewayDeploymentModes
{
    /// <summary>One hospital or facility. This remains the default and preserves existing behavior.</summary>
    public const string SingleFacility = "SingleFacility";

    /// <summary>One client-owned gateway serving multiple hospitals/facilities for the same customer.</summary>
    public const string MultiFacility = "MultiFacility";

    /// <summary>
    /// No trimming is done here, unlike IsMultiFacility; Validate trims the mode before calling
    /// this.
    /// </summary>
    public static bool IsSupported(string? value) =>
        string.Equals(value, SingleFacility, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, MultiFacility, StringComparison.OrdinalIgnoreCase);

    public static bool IsMultiFacility(string? value) =>
        string.Equals(value?.Trim(), MultiFacility, StringComparison.OrdinalIgnoreCase);
}

public sealed record GatewayFacility(string HospitalId, string Name, bool Enabled = true);

public static class GatewayFacilityPolicy
{
    public static string? Validate(
        string? deploymentModel,
        string? primaryHospitalId,
        IEnumerable<GatewayFacility>? facilities)
    {
        // A blank model falls back to SingleFacility.
        var mode = string.IsNullOrWhiteSpace(deploymentModel)
            ? GatewayDeploymentModes.SingleFacility
            : deploymentModel.Trim();
        if (!GatewayDeploymentModes.IsSupported(mode))
        {
            return "Gateway deployment model must be SingleFacility or MultiFacility.";
        }

        if (string.IsNullOrWhiteSpace(primaryHospitalId))
        {
            return "Primary hospital/facility ID is required.";
        }

        var enabledFacilities = (facilities ?? []).Where(facility => facility.Enabled).ToArray();
        if (!GatewayDeploymentModes.IsMultiFacility(mode))
        {
            // In single-facility mode the enabled list may be empty or hold only the primary; any
            // other enabled ID fails.
            return enabledFacilities.Any(facility => !SameHospital(facility.HospitalId, primaryHospitalId))
                ? "Single Facility mode can authorize only the primary hospital/facility."
                : null;
        }

        // The count is checked before blank IDs, so a list with only one enabled facility fails
        // here.
        if (enabledFacilities.Length < 2)
        {
            return "Multi Facility mode requires at least two enabled hospitals/facilities.";
        }

        if (enabledFacilities.Any(facility => string.IsNullOrWhiteSpace(facility.HospitalId)))
        {
            return "Every enabled facility requires a hospital/facility ID.";
        }

        // Grouping uses the trimmed ID ignoring case, so "H1" and " h1" count as duplicates, and
        // the message shows the trimmed form of the first one seen.
        var duplicate = enabledFacilities
            .GroupBy(facility => facility.HospitalId.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            return $"Hospital/facility ID '{duplicate.Key}' is configured more than once.";
        }

        if (!enabledFacilities.Any(facility => SameHospital(facility.HospitalId, primaryHospitalId)))
        {
            return $"Primary hospital/facility '{primaryHospitalId}' must be included in the enabled facility list.";
        }

        return null;
    }

    /// <summary>
    /// The primary ID is added in either mode, but facilities are added only in multi-facility
    /// mode. No validation is done here: SingleFacility with primary "H1" and facilities [H2]
    /// yields {H1}.
    /// </summary>
    public static IReadOnlySet<string> AuthorizedHospitalIds(
        string? deploymentModel,
        string? primaryHospitalId,
        IEnumerable<GatewayFacility>? facilities)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(primaryHospitalId))
        {
            values.Add(primaryHospitalId.Trim());
        }

        if (GatewayDeploymentModes.IsMultiFacility(deploymentModel))
        {
            foreach (var facility in facilities ?? [])
            {
                if (facility.Enabled && !string.IsNullOrWhiteSpace(facility.HospitalId))
                {
                    values.Add(facility.HospitalId.Trim());
                }
            }
        }

        return values;
    }

    public static string? ValidateInterfaceHospital(
        string interfaceName,
        string? hospitalId,
        IReadOnlySet<string> authorizedHospitalIds)
    {
        if (string.IsNullOrWhiteSpace(hospitalId))
        {
            return $"Interface '{interfaceName}' requires a hospital/facility ID.";
        }

        // Case handling follows the set's own comparer; sets from AuthorizedHospitalIds ignore
        // case.
        if (!authorizedHospitalIds.Contains(hospitalId.Trim()))
        {
            return $"Interface '{interfaceName}' references unauthorized hospital/facility '{hospitalId}'.";
        }

        return null;
    }

    private static bool SameHospital(string left, string right) =>
        string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}

public static class GatewayDeploymentProfiles
{
    /// <summary>
    /// The stored value spells this "ElritecCloud", which differs from
    /// GatewayDeliveryModes.ElriTecCloud; the comparisons ignore case.
    /// </summary>
    public const string ElriTecCloud = "ElritecCloud";
    public const string CustomerCloud = "CustomerCloud";

    /// <summary>
    /// Unlike IsMultiFacility, the profile is not trimmed before comparing.
    /// </summary>
    public static bool IsSupported(string? profile) =>
        string.Equals(profile, ElriTecCloud, StringComparison.OrdinalIgnoreCase)
        || string.Equals(profile, CustomerCloud, StringComparison.OrdinalIgnoreCase);
}
