using System.Text.Json;

namespace Solnevik.Remote;

/// The Agent's single local writer: the protected device record, and the
/// journal of started jobs and undelivered results that lets a restart
/// report an unknown outcome instead of nothing.
public sealed class AgentState
{
    private readonly string root;
    private readonly ISecretProtector protector;
    public AgentState(string root, ISecretProtector protector)
    {
        this.root = root;
        this.protector = protector;
        Directory.CreateDirectory(Path.Combine(root, "outbox"));
        Directory.CreateDirectory(Path.Combine(root, "started"));
    }
    public string Root => root;
    private string TokenFile => Path.Combine(root, "device.dat");

    public sealed record Device(
        string DeviceId, string Token, string BusinessId, string ShopId,
        string ShopName, string Name, string Server, string State = "active", DateTime? TokenRevokedAt = null);

    public Device? LoadDevice()
    {
        // An unreadable, unprotectable or corrupt record counts as not paired, so the Agent would
        // pair again.
        // The record carries the file's stamp, so the Agent sees a later re-pairing as a change.
        try { return File.Exists(TokenFile) ? JsonSerializer.Deserialize<Device>(protector.Unprotect(File.ReadAllBytes(TokenFile)), Protocol.Json) is { } device ? device with { TokenRevokedAt = DeviceChangedAt } : null : null; }
        catch (Exception) { return null; }
    }

    public void SaveDevice(Device device)
        => Atomic(TokenFile, protector.Protect(JsonSerializer.SerializeToUtf8Bytes(device, Protocol.Json)));

    public void ForgetDevice()
    {
        if (File.Exists(TokenFile)) File.Delete(TokenFile);
    }

    public DateTime? DeviceChangedAt => File.Exists(TokenFile) ? File.GetLastWriteTimeUtc(TokenFile) : null;

    public void Started(JobDto job)
    {
        // Written before the job runs, so a crash leaves this record for RecoverInterrupted.
        Atomic(JobFile("started", job.Id), JsonSerializer.SerializeToUtf8Bytes(new
        {
            job.Id,
            job.Op,
            job.Risk,
            startedAt = DateTimeOffset.UtcNow
        }, Protocol.Json));
    }

    public void Finished(string jobId, ResultDto result)
    {
        // The outbox copy is written before the started record is removed; a crash between them
        // leaves both, and recovery then overwrites the real result with "unknown".
        Atomic(JobFile("outbox", jobId), JsonSerializer.SerializeToUtf8Bytes(result, Protocol.Json));
        File.Delete(JobFile("started", jobId));
    }

    private string JobFile(string folder, string jobId)
    {
        // Rejects ids with separators or "..", which would otherwise write outside the folder.
        var dir = Path.GetFullPath(Path.Combine(root, folder));
        var path = Path.GetFullPath(Path.Combine(dir, jobId + ".json"));
        if (!string.Equals(Path.GetDirectoryName(path), dir, StringComparison.Ordinal))
            throw new ArgumentException("Неверный идентификатор задания");
        return path;
    }

    /// On service start, every started record is interrupted: its risk decides
    /// only whether an unknown outcome enters the outbox.
    public IReadOnlyList<string> RecoverInterrupted()
    {
        var recovered = new List<string>();
        foreach (var file in Directory.GetFiles(Path.Combine(root, "started"), "*.json"))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            // A record that can't be parsed, or has no risk, is treated as "change" so its outcome
            // is still reported.
            string risk = "read";
            try { risk = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))?["risk"]?.GetValue<string>() ?? "change"; }
            catch (Exception) { risk = "change"; }
            // Read jobs changed nothing, so they are dropped without a result.
            if (risk == "read") { File.Delete(file); continue; }
            Finished(id, new ResultDto("unknown", null,
                "Служба Solnevik Remote перезапустилась во время выполнения: исход неизвестен, проверьте состояние чтением"));
            recovered.Add(id);
        }
        return recovered;
    }

    public IEnumerable<(string jobId, ResultDto result)> Outbox()
    {
        // Oldest first by write time, so results are delivered in roughly the order they finished.
        foreach (var file in Directory.GetFiles(Path.Combine(root, "outbox"), "*.json")
            .OrderBy(File.GetLastWriteTimeUtc))
        {
            ResultDto? document = null;
            try { document = JsonSerializer.Deserialize<ResultDto>(File.ReadAllBytes(file), Protocol.Json); }
            catch (Exception) { /* corrupt; never retry forever */ }
            // Corrupt or "null" files are deleted, otherwise they would block the outbox on every
            // pass.
            if (document == null) { File.Delete(file); continue; }
            yield return (Path.GetFileNameWithoutExtension(file), document);
        }
    }

    public void Delivered(string jobId)
        => File.Delete(JobFile("outbox", jobId));

    public static void Atomic(string path, byte[] bytes)
    {
        // A unique temp name plus CreateNew keeps concurrent writers from sharing a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // Flushed to disk before the rename, so after a crash the target holds either the old
            // or the full new content.
            stream.Flush(true);
        }
        // The replacing move swaps the file in one step; readers never see a partial write.
        File.Move(temp, path, true);
    }
}

/// The Agent's own diagnostics log, moved aside once it passes its size limit.
public sealed class LocalLog
{
    public LocalLog(string file, long maxBytes = 512 * 1024) { File = file; MaxBytes = maxBytes; }
    public string File { get; private set; }
    private long MaxBytes;
    private readonly object gate = new();

    public void Write(string kind, object? detail = null)
    {
        try
        {
            var line = JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, kind, detail }, Protocol.Json) + "\n";
            lock (gate)
            {
                // Only one old generation is kept: each rollover overwrites the previous ".1".
                if (new FileInfo(File).Exists && new FileInfo(File).Length > MaxBytes)
                    System.IO.File.Move(File, File + ".1", true);
                System.IO.File.AppendAllText(File, line, System.Text.Encoding.UTF8);
            }
        }
        catch (Exception) { /* a diagnostics file can never stop the work */ }
    }
}
