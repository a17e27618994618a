/// <summary>
/// Carries a weight-session command's action, id, scope, address and optional hardware address.
/// </summary>
internal sealed record WeightSessionRequest(string Action, string Id, string Scope, string Address, string? HardwareAddress);
