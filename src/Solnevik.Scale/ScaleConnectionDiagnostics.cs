using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Solnevik.Scale;

/// <summary>One immutable LAN probe result; it never carries PLU, price, or transaction data.</summary>
public sealed record ScaleProbeResult(string Address, string Outcome, int Received = 0, int Rejected = 0, string? SocketError = null);

/// <summary>Bounded stage markers stored beside local cashier diagnostics only.</summary>
public sealed record ScaleDiagnosticEvent(DateTimeOffset At, string Stage, string Outcome,
    string? Address, string? Detail);

/// <summary>Bounded, redacted local stage log for design-stage and installation diagnosis.</summary>
public static class ScaleDiagnosticLog
{
    /// <summary>
    /// The 159 newest entries are kept on each write, plus the new one, so the file holds at most
    /// 160.
    /// </summary>
    const int Limit = 160;
    static readonly object gate = new();

    static string FileName(string directory) => Path.Combine(directory, "Rongta", "Diagnostics", "connection-events.json");

    public static void Record(string directory, string stage, string outcome, string? address = null, string? detail = null) {
        try {
            // The lock only serialises writers in this process; the shared temp name relies on it.
            lock (gate) {
                // Stage, outcome and detail are cut to 40, 60 and 600 characters, and a non-local
                // address is dropped.
                var values = Read(directory).TakeLast(Limit - 1).Append(new ScaleDiagnosticEvent(DateTimeOffset.UtcNow,
                    stage[..Math.Min(stage.Length, 40)], outcome[..Math.Min(outcome.Length, 60)],
                    ScaleExchange.LocalAddress(address ?? "") ? address : null,
                    detail is null ? null : detail[..Math.Min(detail.Length, 600)])).ToArray();
                var file = FileName(directory);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // One fixed temp name, overwritten by FileMode.Create, means a temp left by a
                // crash is simply replaced.
                var temp = file + ".tmp";
                try {
                    using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        JsonSerializer.Serialize(stream, values, ScaleExchange.Json); stream.Flush(true);
                    }
                    File.Move(temp, file, true);
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        } catch { /* diagnostics must never break sale or scale recovery */ }
    }

    public static ScaleDiagnosticEvent[] Read(string directory) {
        var file = FileName(directory);
        if (!File.Exists(file)) return [];
        // A file over 256,000 bytes or one that cannot be parsed reads as empty, so the next write
        // starts a fresh log.
        try { if (new FileInfo(file).Length > 256_000) return []; // oversized local log
            return (JsonSerializer.Deserialize<ScaleDiagnosticEvent[]>(File.ReadAllText(file), ScaleExchange.Json)
                ?? []).TakeLast(Limit).ToArray(); } catch { return []; }
    }

    /// <summary>Chosen local markers in Russian; exceptions stay behind the generic Russian fallback.</summary>
    public static string Message(Exception error, string fallback) =>
        error is InvalidDataException or ScaleNetworkException ? error.Message : fallback;

    /// <summary>Stable enum-like failure code; never a peer address or exception body.</summary>
    public static string Code(Exception error) => error is ScaleNetworkException network ? network.Code
        : error is OperationCanceledException ? "cancelled" : error.GetType().Name;
}

/// <summary>Pure, bounded description of connected-interface calculation without host network APIs.</summary>
public sealed record ScaleNetwork(string Address, int PrefixLength, int InterfaceIndex = 0, string Name = "");
