/*
 * Positional record bundling Ok, Message, previews and result; the last three parameters default
 * to null.
 */
using Solnevik.Scale;

namespace Solnevik.Desktop;

internal sealed record WorkerResponse(
    bool Ok,
    string Message,
    ScalePreview[] Preview,
    ScaleResult? Result,
    int? WeightMilli = null,
    string? Stage = null,
    ScaleInventoryRow[]? Inventory = null);
