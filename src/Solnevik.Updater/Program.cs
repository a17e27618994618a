/*
 * Runs a one-shot update helper for Solnevik, driven by a working directory passed as the only
 * argument. That directory holds request.json, which is validated first. It also carries a file
 * handshake with the parent: this process writes ready, waits for the parent, then continues only
 * if apply exists. The helper may verify and install update.msi, checking the executable's file
 * version before and after. It writes result.json and a journal entry, then relaunches the app. A
 * named mutex stops a second helper from running at the same time.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using Solnevik.Update;

namespace Solnevik.Updater;

[SupportedOSPlatform("windows")]
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Anything other than exactly one argument exits without showing any UI.
        if (args.Length != 1) { return; }
        try
        {
            var dir = Path.GetFullPath(args[0]);
            // A null JSON result becomes InvalidDataException, so the outer catch shows the
            // launch-failure message.
            var request = JsonSerializer.Deserialize<UpdateRequest>(File.ReadAllText(Path.Combine(dir, "request.json"))) ?? throw new InvalidDataException();
            UpdateRunner.ValidateRequest(dir, request);
            // Initial ownership is requested; if another process already holds the named mutex,
            // created is false and this instance quits silently.
            using var mutex = new Mutex(true, UpdateRunner.MutexName, out var created);
            if (!created) { return; }
            // ControlBox is off, so the user cannot close the dialog; only the window.Close calls
            // in the handler end it.
            using var window = new Form
            {
                Text = "Обновление Solnevik", Size = new Size(480, 180), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false
            };
            var label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12), Text = "Сохраняем работу и закрываем кассу…" };
            window.Controls.Add(label);
            // Work starts once the form is visible. The async handler resumes on the UI thread
            // after each await, so label updates and the final ReleaseMutex run on the thread that
            // owns the mutex.
            window.Shown += async (_, _) =>
            {
                var restart = false;
                try
                {
                    File.WriteAllText(Path.Combine(dir, "ready"), "1");
                    await UpdateRunner.WaitForParent(request);
                    // Without an apply marker the update is not applied; the window closes and
                    // nothing is relaunched.
                    if (!File.Exists(Path.Combine(dir, "apply"))) { window.Close(); return; }
                    // From here on, both success and failure relaunch the app in finally.
                    restart = true;
                    var code = 0;
                    // A request with no Release skips the installer and only reports success.
                    if (request.Release is { } plan)
                    {
                        label.Text = "Устанавливаем Solnevik " + plan.Version + "…\nПриложение откроется автоматически.";
                        using var _package = MsiPackage.Verify(Path.Combine(dir, "update.msi"), plan);
                        var installed = Version.Parse(FileVersionInfo.GetVersionInfo(request.Exe).FileVersion!);
                        if (new Version(installed.Major, installed.Minor, installed.Build) != Release.ParseVersion(request.FromVersion))
                            throw new InvalidDataException("Версия программы уже изменилась. Откройте Solnevik и проверьте обновления снова.");
                        code = await UpdateRunner.Install(
                            Path.Combine(dir, "update.msi"),
                            Path.Combine(dir, "install.log"));
                        // UpdateRunner.Installed decides which exit codes count as success.
                        if (!UpdateRunner.Installed(code)) throw new IOException("Windows не установила обновление (код " + code + "). Повторите попытку позже.");
                        var active = Version.Parse(FileVersionInfo.GetVersionInfo(request.Exe).FileVersion!);
                        // The same three-part comparison confirms that the planned version is now
                        // the one on disk.
                        if (new Version(active.Major, active.Minor, active.Build) != Release.ParseVersion(plan.Version)) throw new IOException("Новая версия ещё не активна. Перезапустите Windows и проверьте версию Solnevik.");
                    }
                    // reboot is true only when the install returned 3010; without a Release, code
                    // stays 0.
                    File.WriteAllText(Path.Combine(dir, "result.json"), JsonSerializer.Serialize(new { ok = true, version = request.Release?.Version, reboot = code == 3010 }));
                    NativeJournal.Record(request.Release is null ? "web-updated" : "update-installed", request.Release?.Version);
                }
                catch (Exception error)
                {
                    NativeJournal.Record("update-failed", request.Release?.Version);
                    File.WriteAllText(Path.Combine(dir, "result.json"), JsonSerializer.Serialize(new { ok = false, error = error.GetType().Name }));
                    // Messages containing Cyrillic letters (А–я, Ё, ё) are shown verbatim; any
                    // other message is replaced with a generic notice.
                    var safeMessage = error.Message.Any(value => value is >= 'А' and <= 'я' or 'Ё' or 'ё') ? error.Message : "Обновление не установлено. Откройте Solnevik и повторите позже.";
                    // TimeoutException gets its own fixed text; other errors have a note appended
                    // that saved data stays on the device.
                    MessageBox.Show(window, error is TimeoutException ? "Касса не закрылась. Обновление отменено; сохранённые данные не удалены." : safeMessage + "\nСохранённые чеки и настройки остаются на устройстве.", "Solnevik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    // Released before the relaunch and before the window closes.
                    mutex.ReleaseMutex();
                    // Relaunch happens only past the apply check, and only if the executable still
                    // exists.
                    if (restart && File.Exists(request.Exe))
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(request.Exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(request.Exe) });
                        }
                        catch
                        {
                            MessageBox.Show(window, "Откройте Solnevik ярлыком на рабочем столе.", "Solnevik");
                        }
                    }
                    // Closing the form ends Application.Run, after which the using declarations
                    // dispose the window and the mutex.
                    window.Close();
                }
            };
            Application.Run(window);
        }
        catch
        {
            // Reached for errors before the window runs, such as a missing, unreadable or invalid
            // request.
            MessageBox.Show("Не удалось запустить обновление Solnevik. Попробуйте ещё раз из приложения.", "Solnevik");
        }
    }
}
