/*
 * Stored record of one terminal operation; ProtocolVersion defaults to 2.
 */
using System;

namespace Solnevik.Payment;

public sealed record TerminalOperation(
    TerminalIntent Intent,
    string State,
    string? ProcessId = null,
    TerminalResult? Result = null,
    DateTimeOffset? ActualizedAt = null,
    int ProtocolVersion = 2);
