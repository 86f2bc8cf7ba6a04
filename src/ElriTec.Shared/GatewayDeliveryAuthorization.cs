/*
 * Request and response records for asking whether a gateway may deliver to a given namespace host
 * and entity, with an expiry on the answer.
 */
namespace ElriTec.Shared;

public sealed record GatewayDeliveryAuthorizationRequest(
    string TenantId,
    string HospitalId,
    string GatewayId,
    string DeliveryMode,
    string NamespaceHost,
    string EntityName,
    string EventType = "");

public sealed record GatewayDeliveryAuthorizationResponse(bool Authorized, DateTimeOffset ExpiresAtUtc);
