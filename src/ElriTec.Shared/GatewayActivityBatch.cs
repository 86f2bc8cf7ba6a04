/*
 * Carries a list of gateway event activities as a single batch.
 */
namespace ElriTec.Shared;

public sealed record GatewayActivityBatch(IReadOnlyList<GatewayEventActivity> Activities);
