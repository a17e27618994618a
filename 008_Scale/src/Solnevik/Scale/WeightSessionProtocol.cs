namespace Solnevik.Scale;

internal sealed record WeightSessionResponse(
    string Id,
    bool Ok,
    string Message,
    int? WeightMilli = null);

internal static class WeightSessionServer
{
    internal static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(2);

    private static async Task PumpAsync(
        TextReader input,
        System.Threading.Channels.Channel<string> requests,
        CancellationTokenSource lifetime)
    {
        try
        {
            while (await input.ReadLineAsync(lifetime.Token) is { } line)
            {
                // Lines over 4 KiB and the exact stop command both end reading; anything else is
                // queued as a request.
                if (line.Length > 4 * 1024 || line == "{\"action\":\"stop\"}") break;
                // A refused write means the channel can take no more, so reading stops rather than
                // dropping lines.
                if (!requests.Writer.TryWrite(line)) break;
            }
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        finally
        {
            // Completing the writer and cancelling the lifetime always run, so consumers stop even
            // after cancellation or a closed reader.
            requests.Writer.TryComplete();
            try { lifetime.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }
}
