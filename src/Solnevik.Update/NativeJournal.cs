using System.Text.Json;
using Solnevik.Desktop;

namespace Solnevik.Update;

/// <summary>One native event kept until the page acknowledges it.</summary>
public sealed record NativeEvent(string Id, string Kind, string? Detail, DateTimeOffset At, string? Version = null, string? Context = null);

/// <summary>
/// The native event journal under the data directory, shared by the till and the updater: one file per event, so
/// two processes never write the same file. Record never throws, since it runs in crash handlers.
/// </summary>
public static class NativeJournal
{
    private const int Capacity = 500;
    private static string? version;

    private static string Folder => Path.Combine(AppOptions.Production.DataDirectory, "Journal");

    public static void Record(string kind, string? detail = null) => Write(new NativeEvent(Guid.NewGuid().ToString("N"), kind, detail, DateTimeOffset.UtcNow, version));

    /// <summary>Records this start of the native program and its version, which later events carry.</summary>
    public static void Started(string clientVersion)
    {
        version = clientVersion;
        Record("native-started", clientVersion);
    }

    /// <summary>Keeps a diagnostic that the server accepted, with the context it was sent under.</summary>
    public static void RecordDiagnostic(ClientDiagnosticContext context, string text) =>
        Write(new NativeEvent(Guid.NewGuid().ToString("N"), "diagnostic", text, DateTimeOffset.UtcNow, context.Client, context.Json()));

    private static void Write(NativeEvent entry)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var files = Directory.GetFiles(Folder, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray();
            foreach (var old in files.Take(Math.Max(0, files.Length - Capacity + 1))) File.Delete(old);
            var name = Path.Combine(Folder, $"{entry.At.UtcTicks:D19}-{entry.Id}");
            File.WriteAllText(name + ".tmp", JsonSerializer.Serialize(entry));
            File.Move(name + ".tmp", name + ".json");
        }
        catch
        {
        }
    }

    /// <summary>The events not yet acknowledged, oldest first.</summary>
    public static NativeEvent[] Batch()
    {
        if (!Directory.Exists(Folder)) return [];
        return [.. Directory.GetFiles(Folder, "*.json").OrderBy(f => f, StringComparer.Ordinal).Select(file =>
        {
            try { return JsonSerializer.Deserialize<NativeEvent>(File.ReadAllText(file)); }
            catch (Exception error) when (error is IOException or JsonException) { return null; }
        }).OfType<NativeEvent>()];
    }

    public static void Acknowledge(IEnumerable<string> ids)
    {
        if (!Directory.Exists(Folder)) return;
        var acknowledged = ids.ToHashSet();
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
            if (acknowledged.Contains(Path.GetFileNameWithoutExtension(file).Split('-').Last())) File.Delete(file);
    }
}
