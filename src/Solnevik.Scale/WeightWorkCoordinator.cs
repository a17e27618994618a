namespace Solnevik.Scale;

// Lifetime policy for the registered scale: live weighing and background
// work must never overlap, and a live request cancels background work first.
public sealed class WeightWorkCoordinator
{
    public static readonly TimeSpan RequestBudget = TimeSpan.FromSeconds(9);

    CancellationTokenSource? backgroundCancellation;
    bool requesting;
    public Task Background { get; private set; } = Task.CompletedTask;
    public bool Busy => requesting || !Background.IsCompleted;

    public void CancelBackground() => backgroundCancellation?.Cancel();

    public void StartBackground(
        Func<CancellationToken, Task> operation, CancellationToken shutdown,
        Action<Exception> failure)
    {
        // At most one background task runs at a time. Extra starts are dropped, and nothing starts
        // once shutdown has begun.
        if (Busy || shutdown.IsCancellationRequested) return;
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
        // Background work is cut off after 45 seconds even if no live request arrives.
        cancel.CancelAfter(TimeSpan.FromSeconds(45));
        backgroundCancellation = cancel;
        async Task Run()
        {
            try { await operation(cancel.Token); }
            catch (Exception ex) { failure(ex); }
            finally
            {
                // Clears the field only when it still holds this task's source, so a later task's
                // source is never removed.
                if (backgroundCancellation == cancel) backgroundCancellation = null;
                cancel.Dispose();
            }
        }
        Background = Run();
    }

    // This claims exclusive transport use, cancels background work and
    // waits for it to finish. A deadline or cancelled exchange must not
    // return a stale or partially read weight.
    public async Task<T> Request<T>(
        Func<CancellationToken, Task<T>> operation, CancellationToken shutdown,
        TimeSpan? budget = null)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
        cancel.CancelAfter(budget ?? RequestBudget);
        CancelBackground();
        // The request counts as busy until it ends, so no background work starts beside it.
        requesting = true;
        try
        {
            // The wait counts against the same budget, which is 9 seconds by default. A background
            // task that ignores cancellation therefore makes the request fail rather than overlap with
            // it.
            await Background.WaitAsync(cancel.Token);
            cancel.Token.ThrowIfCancellationRequested();
            var result = await operation(cancel.Token);
            // A result that arrives after the deadline or after shutdown is discarded rather than
            // returned.
            cancel.Token.ThrowIfCancellationRequested();
            return result;
        }
        finally { requesting = false; }
    }
}
