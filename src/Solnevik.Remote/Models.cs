using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solnevik.Remote;

/// <summary>A pending remote job as the Agent sees it.</summary>
public sealed record JobDto(string Id, string Op, JsonElement Args, string Risk,
    DateTimeOffset ExpiresAt, int RunSeconds, int Attempt);

/// <summary>Response to a poll for the next job.</summary>
public sealed record PollResponse(string Status, DateTimeOffset ServerTime,
    bool InventoryDue, bool? Cancel, JobDto? Job);

/// <summary>Result of one job as reported by the Agent.</summary>
public sealed record ResultDto(string State, JsonNode? Result, string? Error);

/// <summary>Pairing request sent by the Agent.</summary>
public sealed record PairRequest(string AgentVersion, string Os, string MachineName,
    int Protocol = 1);

/// <summary>Response to the pairing request.</summary>
public sealed record PairResponse(string DeviceId, string Token, string BusinessId,
    string ShopId, string ShopName, string Name);

/// <summary>An error response with a fixed API code.</summary>
public sealed record ApiError(string Code, string Message);

/// <summary>An operation was rejected.</summary>
public sealed class OperationFailed(string message) : Exception(message);
