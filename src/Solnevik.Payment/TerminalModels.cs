using System;
using System.Collections.Generic;

namespace Solnevik.Payment;

/// <summary>
/// Device identity returned at activation time.
/// </summary>
public sealed record TerminalIdentity(
    string TerminalId,
    string SerialNum,
    string PosNum);

/// <summary>
/// Tokens issued at activation.
/// </summary>
public sealed record TerminalTokens(
    string AccessToken,
    string RefreshToken,
    string ExpirationDate);

/// <summary>
/// Terminal connection.
/// </summary>
public sealed record TerminalConnection(
    string Id,
    string ShopId,
    string DeviceId,
    string Address,
    string DnsName,
    string Model,
    string CashierName,
    TerminalIdentity Identity,
    TerminalTokens Tokens,
    DateTimeOffset? VerifiedAt = null,
    string Provider = "kaspi");

/// <summary>
/// Per-terminal operation result.
/// </summary>
public sealed record TerminalResult(
    string ProcessId,
    string Status,
    string? SubStatus = null,
    string? TransactionId = null,
    Dictionary<string, string>? ChequeInfo = null);

/// <summary>
/// Payment intent for a terminal.
/// </summary>
public sealed record TerminalIntent(
    string Id,
    string ShopId,
    string DeviceId,
    string UserId,
    string SaleId,
    string TerminalId,
    long AmountMinor,
    string Kind,
    string? OriginalId = null);
