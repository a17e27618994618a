/*
 * Carries out one update run: it checks where the payload lives and what it targets, waits for the
 * app processes in the request to exit, runs the MSI silently and judges its exit code. It also
 * trims old payloads. WaitForParent relies on the ids and start times carried in UpdateRequest.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Solnevik.Update;

/// <summary>
/// Start values are compared with a process's start time as UTC ticks; a BrowserId of 0 skips
/// waiting for a browser.
/// </summary>
public sealed record UpdateRequest(
    int ParentId,
    long ParentStarted,
    string Exe,
    string FromVersion,
    Release? Release,
    int BrowserId = 0,
    long BrowserStarted = 0);

public static class UpdateRunner
{
    public static string DataDirectory => Solnevik.Desktop.AppOptions.Production.DataDirectory;

    public static string MutexName => Solnevik.Desktop.AppOptions.Production.MutexName + "-update";

    public static string InstalledExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "SolnevikNext", "Solnevik.exe");

    public static void PrunePayloads()
    {
        // Pruning is best effort: every error, including each single delete, is swallowed.
        try
        {
            var updates = Path.Combine(DataDirectory, "Updates");
            if (!Directory.Exists(updates)) return;
            // Candidates are folders with 32 lowercase hex names that are not reparse points and
            // either hold result.json or are over three days old. The two newest candidates are
            // kept, and only the installer and updater files are deleted from the rest.
            foreach (var directory in new DirectoryInfo(updates)
                         .EnumerateDirectories()
                         .Where(d => Regex.IsMatch(d.Name, "^[a-f0-9]{32}$")
                             && (d.Attributes & FileAttributes.ReparsePoint) == 0
                             && (File.Exists(Path.Combine(d.FullName, "result.json"))
                                 || d.CreationTimeUtc < DateTime.UtcNow.AddDays(-3)))
                         .OrderByDescending(d => d.CreationTimeUtc)
                         .Skip(2))
                foreach (var name in new[] { "update.msi", "Solnevik.Updater.exe" })
                    try { File.Delete(Path.Combine(directory.FullName, name)); } catch { }
        }
        catch { }
    }

    public static void ValidateRequest(string directory, UpdateRequest request)
    {
        var updates = Path.Combine(DataDirectory, "Updates");
        // The payload folder must sit directly in the Updates folder under a 32-character hex
        // name, and Exe must resolve to InstalledExe, ignoring case.
        if (Path.GetDirectoryName(Path.GetFullPath(directory)) != updates
            || !Regex.IsMatch(Path.GetFileName(directory), "^[a-f0-9]{32}$")
            || !string.Equals(Path.GetFullPath(request.Exe), InstalledExe, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Недопустимый путь обновления");
        var installed = Release.ParseVersion(request.FromVersion);
        request.Release?.Validate();
        // The release must be strictly newer: 2.4.0 over an installed 2.4.0 throws.
        if (request.Release is { } release && Release.ParseVersion(release.Version) <= installed)
            throw new InvalidDataException("Версия не новее установленной");
    }

    public static async Task WaitForParent(UpdateRequest request)
    {
        await WaitForProcess(request.ParentId, request.ParentStarted);
        if (request.BrowserId > 0) await WaitForProcess(request.BrowserId, request.BrowserStarted);
    }

    public static async Task WaitForProcess(int id, long started)
    {
        Process process;
        try { process = Process.GetProcessById(id); }
        catch (ArgumentException) { return; }
        using (process)
        {
            // A start time that does not match means the id was reused by another process, and one
            // that cannot be read means the process has exited, so there is nothing to wait for.
            try { if (process.StartTime.ToUniversalTime().Ticks != started) return; }
            catch (InvalidOperationException) { return; }
            // After 60 seconds, WaitAsync throws TimeoutException while the process keeps running.
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        }
    }

    public static async Task<int> Install(string msi, string log)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each value as its own argument, so paths with spaces stay intact.
        foreach (var value in new[]
        {
            "/i", msi, "/qn", "/norestart", "/l*v", log, "REBOOT=ReallySuppress",
        }) start.ArgumentList.Add(value);
        using var process = Process.Start(start)
            ?? throw new IOException("Не удалось открыть установщик Windows");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    /// <summary>
    /// Windows Installer returns 0 for success and 3010 for success that needs a restart.
    /// </summary>
    public static bool Installed(int code) => code is 0 or 3010;
}
