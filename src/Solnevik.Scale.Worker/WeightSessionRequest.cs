/// <summary>
/// HardwareAddress may be null when the session has no confirmed device identity.
/// </summary>
internal sealed record WeightSessionRequest(string Action, string Id, [property: System.Text.Json.Serialization.JsonPropertyName("scope")] string Context, string Address, string? HardwareAddress);
