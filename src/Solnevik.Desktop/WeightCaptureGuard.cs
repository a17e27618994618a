/*
 * Runs an operation while a background loop re-checks a condition every interval (200 ms by
 * default). If the check returns false or throws, the operation's token is cancelled, and any
 * result it returns is then discarded as cancelled.
 */
namespace Solnevik.Desktop;

internal static class WeightCaptureGuard
{
    internal static async Task<T> Run<T>(Func<CancellationToken, Task<T>> operation, Func<CancellationToken, Task<bool>> current, CancellationToken token, TimeSpan? interval = null)
    {
        using var cancelled = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A separate source stops only the watcher, so ending the watch never cancels the
        // operation's token.
        using var finished = CancellationTokenSource.CreateLinkedTokenSource(token);
        var watching = Watch();
        try
        {
            var value = await operation(cancelled.Token);
            // Covers operations that finish without observing cancellation after the check failed.
            cancelled.Token.ThrowIfCancellationRequested();
            return value;
        }
        finally
        {
            finished.Cancel();
            // Awaiting the watcher means no check runs after Run returns.
            await watching;
        }

        async Task Watch()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(interval ?? TimeSpan.FromMilliseconds(200), finished.Token);
                    if (await current(finished.Token)) continue;
                    cancelled.Cancel();
                    return;
                }
            }
            catch (OperationCanceledException) when (finished.IsCancellationRequested)
            {
            }
            catch
            {
                // A throwing check also cancels the operation, as a false result does.
                cancelled.Cancel();
            }
        }
    }
}
