using System.Collections;
using System.Text;

namespace Solnevik.Desktop;

/// <summary>
/// The till's state files (DataDirectory/Store): copied before an update so a failed install puts them back.
/// </summary>
internal static class StoreStateFiles
{
    internal static string Folder(string dataDirectory) => Path.Combine(dataDirectory, "Store");

    internal static Hashtable Backup(string dataDirectory)
    {
        var states = new Hashtable();
        if (Directory.Exists(Folder(dataDirectory)))
            foreach (var file in Directory.GetFiles(Folder(dataDirectory)))
                states[Path.GetFileName(file)] = File.ReadAllBytes(file);
        return states;
    }

    internal static void Restore(string dataDirectory, Hashtable states)
    {
        Directory.CreateDirectory(Folder(dataDirectory));
        foreach (DictionaryEntry state in states)
            File.WriteAllBytes(Path.Combine(Folder(dataDirectory), (string)state.Key), (byte[])state.Value!);
    }
}

/// <summary>
/// Pushes the state files to disk before the store lock is given up; the identity file ties the folder to
/// the data set (production or test) that wrote it.
/// </summary>
internal static class DurableState
{
    internal enum FlushResult { Flushed, OtherData, Failed }

    internal static FlushResult Flush(string dataDirectory, string identity)
    {
        try
        {
            var folder = StoreStateFiles.Folder(dataDirectory);
            Directory.CreateDirectory(folder);
            var marker = Path.Combine(folder, "identity");
            if (File.Exists(marker) && File.ReadAllText(marker) != identity) return FlushResult.OtherData;
            File.WriteAllText(marker, identity);
            foreach (var file in Directory.GetFiles(folder))
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                stream.Flush(true);
            }
            return FlushResult.Flushed;
        }
        catch (IOException)
        {
            return FlushResult.Failed;
        }
    }
}

/// <summary>The data directory's lock file, held while this till owns the store.</summary>
internal static class StoreLock
{
    private static FileStream? held;

    internal static void Acquire(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "store.lock");
        if (held?.Name == path) return;
        Release();
        Directory.CreateDirectory(dataDirectory);
        held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    internal static void Release()
    {
        held?.Dispose();
        held = null;
    }
}

/// <summary>The till's shared HTTP client and the equipment it holds for the page.</summary>
internal static class TillConnections
{
    private static readonly List<Func<Task>> equipment = [];

    internal static HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal static void Hold(Func<Task> release)
    {
        lock (equipment) equipment.Add(release);
    }

    /// <summary>Lets go of every held device (the scale's weight session) so the installer can replace files.</summary>
    internal static void ReleaseEquipment()
    {
        Func<Task>[] all;
        lock (equipment) all = [.. equipment];
        foreach (var release in all) _ = release();
    }
}

/// <summary>Recovery events being posted: an id is posted at most once at a time and never again once accepted.</summary>
internal sealed class DiagnosticChannel
{
    private readonly HashSet<string> reserved = [];
    private readonly HashSet<string> sent = [];

    internal static DiagnosticChannel Runtime { get; } = new();

    internal bool TryReserve(string id)
    {
        lock (reserved) return !sent.Contains(id) && reserved.Add(id);
    }

    internal void Complete(string id, bool accepted)
    {
        lock (reserved)
        {
            reserved.Remove(id);
            if (accepted) sent.Add(id);
        }
    }
}

internal static class ClientDiagnostics
{
    internal const string EventHeader = "X-Solnevik-Client-Event";
    internal const string ContextHeader = "X-Solnevik-Client-Context";

    /// <summary>Base64url of the UTF-8 text, which any header can carry.</summary>
    internal static string EncodeHeader(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

internal static class SolnevikServer
{
    internal static Uri Origin { get; set; } = AppOptions.Production.Origin;

    internal static Uri Endpoint(string path) => new(Origin, path.TrimStart('/'));
}
