/*
 * Decides whether a caller's role claims meet a required access level, and whether its tenant
 * claims cover a given tenant, matching configured names case-insensitively. The admin role meets
 * every level, and no other role meets Admin. Each lower level is met by its own role or by a
 * higher non-admin role.
 */
namespace ElriTec.Shared;

public sealed record ControlPlaneRoleNames(
    string AdminRole,
    string TenantAdminRole,
    string OperatorRole,
    string ReadOnlyRole);

public enum ControlPlaneAccess
{
    ReadOnly,
    Operator,
    TenantAdmin,
    Admin
}

public static class ControlPlaneAccessPolicy
{
    public static bool HasRequiredRole(
        IEnumerable<string> roles,
        ControlPlaneRoleNames roleNames,
        ControlPlaneAccess requiredAccess)
    {
        // Blank roles are dropped and the set ignores case, so a claim of "admin" matches a
        // configured "Admin".
        var roleSet = roles
            .Where(role => !string.IsNullOrWhiteSpace(role))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (HasRole(roleSet, roleNames.AdminRole))
        {
            return true;
        }

        return requiredAccess switch
        {
            ControlPlaneAccess.Admin => false,
            ControlPlaneAccess.TenantAdmin => HasRole(roleSet, roleNames.TenantAdminRole),
            ControlPlaneAccess.Operator => HasRole(roleSet, roleNames.TenantAdminRole) || HasRole(roleSet, roleNames.OperatorRole),
            ControlPlaneAccess.ReadOnly => HasRole(roleSet, roleNames.TenantAdminRole) ||
                                           HasRole(roleSet, roleNames.OperatorRole) ||
                                           HasRole(roleSet, roleNames.ReadOnlyRole),
            _ => false
        };
    }

    public static bool HasTenantAssignment(
        IEnumerable<string> claimValues,
        string tenantId,
        string allTenantsValue)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            return false;
        }

        // One claim may hold several tenants: "t1, t2;t3" splits into t1, t2 and t3. Any of them
        // that equals the tenant, or the all-tenants value when that value is set, makes the
        // result true.
        return claimValues
            .SelectMany(SplitClaimValues)
            .Any(value =>
                string.Equals(value, tenantId, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(allTenantsValue) &&
                 string.Equals(value, allTenantsValue, StringComparison.OrdinalIgnoreCase)));
    }

    public static IEnumerable<string> SplitClaimValues(string value)
    {
        return value.Split(
            [',', ';', ' '],
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    private static bool HasRole(IReadOnlySet<string> roles, string requiredRole)
    {
        // A blank configured role name never matches, so leaving one unset turns that role off.
        return !string.IsNullOrWhiteSpace(requiredRole) && roles.Contains(requiredRole);
    }
}
