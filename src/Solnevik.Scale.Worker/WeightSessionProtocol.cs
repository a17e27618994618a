/*
 * Serves weight requests as line-delimited JSON. A pump task moves input lines into a bounded
 * queue, and Run takes them one at a time, reuses or reopens a WeightSessionDevice, and writes one
 * JSON reply per line. Only the pump ends the session: when it stops, it completes the queue and
 * cancels the shared lifetime token. That ends Run's loop and cancels any read in progress.
 */
using System.Text.Json;

namespace Solnevik.Scale;

internal sealed record WeightSessionResponse(
    string Id,
    bool Ok,
    string Message,
    int? WeightMilli = null);

internal static class WeightSessionServer
{
    internal static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Answers each request line with one reply line carrying its id. The device stays open between requests
    /// for the same address, identity and scope; it is disposed after a failed read, after IdleTimeout without
    /// requests, and at stop (the stop line, end of input or an over-long line).
    /// </summary>
    internal static int Run(TextReader input, TextWriter output, Func<WeightSessionRequest, WeightSessionDevice> open)
    {
        var lifetime = new CancellationTokenSource();
        // The queue holds at most 16 unread lines, and the pump stops reading entirely if a line
        // arrives while the queue is full.
        var requests = System.Threading.Channels.Channel.CreateBounded<string>(16);
        // Console.In blocks in ReadLineAsync under Mono, so the pump gets its own task and is not awaited.
        _ = Task.Run(() => PumpAsync(input, requests, lifetime));
        WeightSessionDevice? device = null;
        WeightSessionRequest? opened = null;
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                using (var idle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    // The idle timer runs only while a device is open, so with no device open Run
                    // waits for input without a time limit.
                    if (device is not null) idle.CancelAfter(IdleTimeout);
                    try { if (!requests.Reader.WaitToReadAsync(idle.Token).AsTask().GetAwaiter().GetResult()) break; }
                    catch (OperationCanceledException)
                    {
                        // Reached on the idle timeout or on lifetime cancellation; after lifetime
                        // cancellation, the loop condition then exits.
                        device?.Dispose(); device = null; opened = null;
                        continue;
                    }
                }
                if (!requests.Reader.TryRead(out var line)) continue;
                WeightSessionResponse reply;
                try
                {
                    var request = JsonSerializer.Deserialize<WeightSessionRequest>(line, ScaleExchange.Json);
                    if (request is null || request.Action != "weight" || string.IsNullOrWhiteSpace(request.Id))
                        throw new InvalidDataException("Неверный запрос чтения веса.");
                    try
                    {
                        // Example: a second request for the same address but another scope
                        // disposes the current device and opens a new one.
                        if (device is null || opened is null || opened.Address != request.Address
                            || opened.HardwareAddress != request.HardwareAddress || opened.Scope != request.Scope)
                        {
                            device?.Dispose(); device = null;
                            device = open(request); opened = request;
                        }
                        reply = new(request.Id, true, "Показание получено", device.Read(lifetime.Token));
                    }
                    catch (Exception error)
                    {
                        Console.Error.WriteLine(ScaleDiagnosticLog.Code(error));
                        device?.Dispose(); device = null; opened = null;
                        // Only the messages of these two exception types reach the client. Any
                        // other failure gets the generic advice text, and the error's diagnostic
                        // code is written only to standard error.
                        reply = new(request.Id, false, error is InvalidDataException or ScaleNetworkException ? error.Message
                            : "Не удалось прочитать вес. Проверьте питание и кабель, затем повторите.");
                    }
                }
                catch (Exception error) when (error is JsonException or InvalidDataException)
                {
                    // The request id may be unreadable at this point, so the reply carries an
                    // empty one.
                    reply = new("", false, "Неверный запрос чтения веса.");
                }
                output.WriteLine(JsonSerializer.Serialize(reply, ScaleExchange.Json));
                output.Flush();
            }
            return 0;
        }
        finally { device?.Dispose(); }
    }

    private static async Task PumpAsync(
        TextReader input,
        System.Threading.Channels.Channel<string> requests,
        CancellationTokenSource lifetime)
    {
        try
        {
            while (await input.ReadLineAsync(lifetime.Token) is { } line)
            {
                // The pump ends on an over-long line or on the exact stop line, and also when the
                // queue is full below.
                if (line.Length > 4 * 1024 || line == "{\"action\":\"stop\"}") break;
                if (!requests.Writer.TryWrite(line)) break;
            }
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        finally
        {
            // Completing the writer lets a pending WaitToReadAsync finish, and cancelling the
            // lifetime stops Run's loop and any read in progress. The catch covers a token source
            // that has already been disposed.
            requests.Writer.TryComplete();
            try { lifetime.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }
}
