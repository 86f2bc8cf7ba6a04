/*
 * Verifies a signed licence document and says whether the gateway is entitled to run. Verify first
 * checks an RSA-PSS SHA-256 signature over the raw payload bytes, using a PEM public key, and only
 * then parses the JSON. A parsed entitlement is active through ExpiresAt inclusive and in a grace
 * period through ExpiresAt plus gracePeriod inclusive; after that it is inactive. An expired
 * entitlement is still returned, and its reason states that clinical message processing stays
 * available.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Web defaults bind camelCase JSON property names case-insensitively to these positional
/// parameters.
/// </summary>
public sealed record GatewayEntitlement(
    string LicenseId,
    string CustomerId,
    string Product,
    string Edition,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<string> Features,
    int GatewayLimit);

/// <summary>
/// Entitlement is null whenever the signature or the document fails a check; Active stays true
/// during grace, with InGracePeriod marking it.
/// </summary>
public sealed record GatewayEntitlementStatus(
    bool SignatureValid,
    bool Active,
    bool InGracePeriod,
    string Reason,
    GatewayEntitlement? Entitlement);

public static class GatewayEntitlementVerifier
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static GatewayEntitlementStatus Verify(byte[] payload, byte[] signature, string publicKeyPem, DateTimeOffset now, TimeSpan gracePeriod)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // The signature covers the exact payload bytes, so JSON from a document that fails
        // verification is never parsed.
        var valid = rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        if (!valid)
        {
            return new GatewayEntitlementStatus(false, false, false, "Entitlement signature is invalid.", null);
        }

        GatewayEntitlement? entitlement;
        try
        {
            entitlement = JsonSerializer.Deserialize<GatewayEntitlement>(payload, JsonOptions);
        }
        catch (JsonException)
        {
            return new GatewayEntitlementStatus(true, false, false, "Entitlement document is invalid.", null);
        }

        // LicenseId is the only field required here; IssuedAt is never compared with now.
        if (entitlement is null || string.IsNullOrWhiteSpace(entitlement.LicenseId))
        {
            return new GatewayEntitlementStatus(true, false, false, "Entitlement identity is missing.", null);
        }

        if (now <= entitlement.ExpiresAt)
        {
            return new GatewayEntitlementStatus(true, true, false, "Entitlement is active.", entitlement);
        }

        // For example, with a seven-day grace period, a check three days after ExpiresAt gives
        // Active and InGracePeriod both true, while a check eight days after gives Active false.
        if (now <= entitlement.ExpiresAt.Add(gracePeriod))
        {
            return new GatewayEntitlementStatus(true, true, true, "Entitlement is in its continuity grace period.", entitlement);
        }

        return new GatewayEntitlementStatus(
            true,
            false,
            false,
            "Entitlement has expired; clinical message processing remains available while administrators resolve licensing.",
            entitlement);
    }
}
