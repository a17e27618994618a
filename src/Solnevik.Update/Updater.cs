using System.Diagnostics;
using System.Text.Json;

namespace Solnevik.Update;

/// <summary>
/// Stages a release for the updater program: downloads and verifies it into DataDirectory/Updates/&lt;32 hex&gt;,
/// copies the updater beside it, writes request.json and starts the updater, which installs once Apply confirms.
/// </summary>
public sealed class Updater
{
    private string? directory;

    public async Task Stage(Release release, CancellationToken token, IProgress<int>? progress = null)
    {
        release.Validate();
        var staged = Path.Combine(UpdateRunner.DataDirectory, "Updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staged);
        using (var client = new UpdateClient())
            await client.Download(release, Path.Combine(staged, "update.msi"), progress ?? new Progress<int>(), token);
        // The updater runs from the staged folder, so the files it loads on net48 go with it.
        var installed = AppContext.BaseDirectory;
        foreach (var file in Directory.GetFiles(installed, "*.dll").Append(Path.Combine(installed, "Solnevik.Updater.exe")).Append(Path.Combine(installed, "Solnevik.Updater.exe.config")))
            if (File.Exists(file)) File.Copy(file, Path.Combine(staged, Path.GetFileName(file)));
        var exe = UpdateRunner.InstalledExe;
        var from = System.Version.Parse(FileVersionInfo.GetVersionInfo(exe).FileVersion!);
        using var self = Process.GetCurrentProcess();
        var request = new UpdateRequest(self.Id, self.StartTime.ToUniversalTime().Ticks, exe, $"{from.Major}.{from.Minor}.{from.Build}", release);
        UpdateRunner.ValidateRequest(staged, request);
        File.WriteAllText(Path.Combine(staged, "request.json"), JsonSerializer.Serialize(request));
        var start = new ProcessStartInfo(Path.Combine(staged, "Solnevik.Updater.exe")) { UseShellExecute = false, WorkingDirectory = staged };
        start.ArgumentList.Add(staged);
        using var updater = Process.Start(start) ?? throw new IOException("Не удалось запустить программу обновления.");
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
        wait.CancelAfter(TimeSpan.FromSeconds(60));
        while (!File.Exists(Path.Combine(staged, "ready")))
        {
            if (updater.HasExited) throw new IOException("Программа обновления закрылась до установки. Повторите обновление.");
            try { await Task.Delay(100, wait.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("Программа обновления не ответила. Повторите обновление."); }
        }
        directory = staged;
    }

    /// <summary>Leaves the notice shown after the restart (when given), then lets the waiting updater install.</summary>
    public void Apply(string dataDirectory, string? successFile, string message)
    {
        var staged = directory ?? throw new InvalidOperationException("Обновление не подготовлено.");
        if (successFile is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Path.Combine(dataDirectory, successFile)))!);
            using var notice = new FileStream(Path.Combine(dataDirectory, successFile), FileMode.Create, FileAccess.Write, FileShare.None);
            JsonSerializer.Serialize(notice, new { message });
            notice.Flush(true);
        }
        File.WriteAllText(Path.Combine(staged, "apply"), "1");
    }
}
