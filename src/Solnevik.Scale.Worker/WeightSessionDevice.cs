/*
 * Reads a stable weight from one network scale and holds a named mutex per scale address, so only
 * one exchange with that scale runs at a time. Open picks the local source address from a route
 * snapshot, targets port 5001 and turns the async identity lookup into a blocking call. Each Read
 * checks the scale's identity before and after measuring, takes the mutex once and keeps it, and
 * reuses one session it creates on first use. Dispose closes the session and releases the mutex.
 */
using System.IO;
using System.Net;
using System.Threading;

namespace Solnevik.Scale;

internal sealed class WeightSessionDevice : IDisposable
{
    private readonly WeightSessionRequest request;
    private readonly IPEndPoint endpoint;
    private readonly IPAddress source;
    private readonly Func<CancellationToken, string> identity;
    private readonly Mutex mutex;
    private ScaleWeightSession? session;
    private bool owned;
    private bool disposed;

    internal WeightSessionDevice(
        WeightSessionRequest request,
        IPEndPoint endpoint,
        IPAddress source,
        Func<CancellationToken, string> identity)
    {
        this.request = request;
        this.endpoint = endpoint;
        this.source = source;
        this.identity = identity;
        // The name comes from the address alone, so devices for the same address share this mutex
        // whatever their hardware address or scope.
        mutex = new Mutex(false, @"Local\SolnevikRongta-" + request.Address);
    }

    internal static WeightSessionDevice Open(WeightSessionRequest request)
    {
        ScaleNetwork route = ScaleNetworkAccess.Route(
            request.Address,
            ScaleNetworkAccess.Networks(ScaleNetworkAccess.Snapshot()));
        return new WeightSessionDevice(
            request,
            new IPEndPoint(IPAddress.Parse(request.Address), 5001),
            IPAddress.Parse(route.Address),
            token => ScaleNetworkAccess.Identity(request.Address, token)
                .GetAwaiter().GetResult());
    }

    internal int Read(CancellationToken token)
    {
        if (disposed) throw new InvalidDataException("Сеанс чтения завершён.");
        token.ThrowIfCancellationRequested();
        // The identity is checked again after the measurement, so a reading is rejected if the
        // expected hardware is not at the address at either end.
        ScaleNetworkAccess.RequireIdentity(
            request.HardwareAddress,
            identity(token));
        token.ThrowIfCancellationRequested();
        if (!owned)
        {
            // A zero timeout makes a busy scale fail at once instead of waiting, and an abandoned
            // mutex still counts as acquired.
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
                throw new InvalidDataException("Другой обмен с этими весами ещё выполняется.");
        }
        session ??= new ScaleWeightSession(endpoint, source, null);
        int grams = ScaleWeight.Stable(() =>
        {
            token.ThrowIfCancellationRequested();
            int value = session.ReadWeight();
            token.ThrowIfCancellationRequested();
            return value;
        });
        ScaleNetworkAccess.RequireIdentity(
            request.HardwareAddress,
            identity(token));
        token.ThrowIfCancellationRequested();
        return grams;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { session?.Dispose(); }
        finally
        {
            // The mutex is released only when this device acquired it, because ReleaseMutex throws
            // for a mutex the caller does not own.
            if (owned) mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
