/*
 * Calls the shared access policies directly with literal inputs and compares exact results. One
 * group covers sender IP allowlists and the validation text for bad entries. The others cover role
 * levels, where each level includes those below it, tenant claims, body size limits chosen by path
 * prefix, exact API key comparison, and the secret protector's pass-through on a non-Windows host.
 */
using System.Net;
using System.Security.Cryptography;

namespace ElriTec.Shared.Tests;

public class AccessPolicyTests
{
    /// <summary>
    /// The positional names map, in order, to the admin, tenant-admin, operator and read-only
    /// levels. AnUnsetRoleNameGrantsNothing blanks ReadOnlyRole with a with-expression.
    /// </summary>
    private static readonly ControlPlaneRoleNames Roles = new("admin", "tenant-admin", "operator", "reader");

    [Theory]
    [InlineData("10.1.16.0/20", "10.1.31.255", true)]
    [InlineData("10.1.16.0/20", "10.1.32.0", false)]
    [InlineData("10.1.16.0/20", "::ffff:10.1.16.1", true)]
    [InlineData("10.0.0.5", "10.0.0.5", true)]
    [InlineData("10.0.0.5", "10.0.0.6", false)]
    [InlineData("::1/128", "127.0.0.1", false)]
    [InlineData("not-an-address", "10.0.0.5", false)]
    [InlineData("*", "192.0.2.7", true)]
    [InlineData(" ", "192.0.2.7", true)]
    public void AllowlistMatchesAddressesAndCidrRanges(string range, string sender, bool allowed)
    {
        Assert.Equal(allowed, IpAllowlistPolicy.IsAllowed(IPAddress.Parse(sender), [range]));
    }

    [Theory]
    [InlineData("10.0.0.0/33", "'10.0.0.0/33' is not a valid IP address or CIDR range.")]
    [InlineData("ten.0.0.1", "'ten.0.0.1' is not a valid IP address or CIDR range.")]
    [InlineData("0.0.0.0", "'0.0.0.0' is a listener bind address, not a sender address. Enter the EHR sender IP or CIDR range.")]
    public void AllowlistValidationReportsTheFirstBadEntry(string badEntry, string expected)
    {
        // The wildcard and a blank entry also pass validation, and on success the error is null.
        Assert.True(IpAllowlistPolicy.TryValidateRanges(["10.1.2.3", "*", " "], out var noError));
        Assert.Null(noError);
        // A valid entry precedes the bad one, so the error must name the first failing entry.
        Assert.False(IpAllowlistPolicy.TryValidateRanges(["10.1.2.3", badEntry], out var error));
        Assert.Equal(expected, error);
    }

    /// <summary>
    /// Role names match without case ("ADMIN"). A higher role meets any lower requirement:
    /// tenant-admin meets Operator but not Admin.
    /// </summary>
    [Theory]
    [InlineData("ADMIN", ControlPlaneAccess.Admin, true)]
    [InlineData("tenant-admin", ControlPlaneAccess.Admin, false)]
    [InlineData("tenant-admin", ControlPlaneAccess.Operator, true)]
    [InlineData("operator", ControlPlaneAccess.TenantAdmin, false)]
    [InlineData("operator", ControlPlaneAccess.ReadOnly, true)]
    [InlineData("reader", ControlPlaneAccess.Operator, false)]
    public void RolesGrantTheirLevelAndTheLevelsBelow(string role, ControlPlaneAccess required, bool granted)
    {
        // A blank role is added beside each real one, and the result still depends only on the
        // real role.
        Assert.Equal(granted, ControlPlaneAccessPolicy.HasRequiredRole([role, " "], Roles, required));
    }

    [Fact]
    public void AnUnsetRoleNameGrantsNothing()
    {
        // An empty configured name must not match an empty claim. The user's "reader" claim no
        // longer names any level here, so nothing is granted.
        Assert.False(ControlPlaneAccessPolicy.HasRequiredRole(["", "reader"], Roles with { ReadOnlyRole = "" }, ControlPlaneAccess.ReadOnly));
    }

    [Fact]
    public void TenantClaimsMayListSeveralTenantsOrAll()
    {
        // Values are split on commas and semicolons and then trimmed.
        Assert.Equal(["a", "b", "c"], ControlPlaneAccessPolicy.SplitClaimValues("a, b;c"));
        // Tenant IDs match without case, so "t3" finds "T3" in the split claim. The third argument
        // is the value that stands for every tenant.
        Assert.True(ControlPlaneAccessPolicy.HasTenantAssignment(["t1, t2;T3"], "t3", "*"));
        Assert.True(ControlPlaneAccessPolicy.HasTenantAssignment(["*"], "t9", "*"));
        Assert.False(ControlPlaneAccessPolicy.HasTenantAssignment(["t1"], "t9", " "));
        // A blank tenant is refused even when the claim is the wildcard.
        Assert.False(ControlPlaneAccessPolicy.HasTenantAssignment(["*"], " ", "*"));
    }

    /// <summary>
    /// The limits 10, 20 and 30 belong to the gateway, control-plane and logic-app prefixes.
    /// Matching ignores case, "/gatewayx" still falls under the gateway prefix, and an unmatched
    /// path gets null.
    /// </summary>
    [Theory]
    [InlineData("/gatewayx/events", 10L)]
    [InlineData("/Control-Plane/tenants", 20L)]
    [InlineData("/logicapps/run", 30L)]
    [InlineData("/health", null)]
    public void RequestLimitsFollowThePathPrefix(string path, long? expected)
    {
        Assert.Equal(expected, RequestLimitPolicy.GetMaxBodyBytes(path, new RequestBodySizeLimits(10, 20, 30)));
    }

    [Fact]
    public void ApiKeysMustMatchExactly()
    {
        // Both a changed last character and an extra trailing character fail.
        Assert.True(ApiKeyVerifier.FixedTimeEquals("axg_key", "axg_key"));
        Assert.False(ApiKeyVerifier.FixedTimeEquals("axg_key", "axg_kez"));
        Assert.False(ApiKeyVerifier.FixedTimeEquals("axg_key", "axg_key2"));
    }

    [Fact]
    public void SecretsStayPlainOffWindowsAndProtectedValuesAreNeverPassedThrough()
    {
        // The test holds only off Windows, where protecting returns the text unchanged.
        Assert.False(OperatingSystem.IsWindows());
        Assert.Equal("s3cret", SecretProtector.ProtectForLocalMachine("s3cret"));
        Assert.Equal("s3cret", SecretProtector.UnprotectIfNeeded("s3cret"));
        // A value with the "dpapi:" prefix counts as protected. Here it throws instead of being
        // returned as plain text.
        Assert.True(SecretProtector.IsProtected("dpapi:AAAA"));
        Assert.Throws<CryptographicException>(() => SecretProtector.UnprotectIfNeeded("dpapi:AAAA"));
    }
}
