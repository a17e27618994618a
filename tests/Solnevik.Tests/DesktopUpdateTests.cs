/*
 * Checks the update and diagnostics paths of the desktop app against loopback servers. A module
 * initializer points the release origin and the data folder at a free port and a fresh temp folder
 * before any test runs. The update test serves release metadata and an installer on that port,
 * stages the release and hands it to the updater. The window tests call private MainWindow methods
 * through Invoke on the shared UI thread and check what reached the page and the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Solnevik.Desktop;
using Solnevik.Update;
using Xunit;

namespace Solnevik.Tests;

/// <summary>
/// Points the production options of this test run at a loopback release server on a free port and at a temporary
/// data folder (XDG_DATA_HOME), before anything reads them.
/// </summary>
internal static class TestEnvironment
{
    internal static int ReleasePort { get; private set; }

    /// <summary>A loopback port that nothing listens on now.</summary>
    internal static int FreePort()
    {
        // Port 0 lets the OS pick an unused port; the listener is stopped before returning so the
        // caller can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Runs once when the test assembly loads, before any test or options code reads the
    /// environment.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        ReleasePort = FreePort();
        Environment.SetEnvironmentVariable("SOLNEVIK_ORIGIN", $"http://127.0.0.1:{ReleasePort}/");
        // Everything written under XDG_DATA_HOME goes into a folder new to this run.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "solnevik-tests-" + Guid.NewGuid().ToString("N")));
    }
}

public class DesktopUpdateTests
{
    [Fact]
    public async Task NewerReleaseIsStagedAndHandedToTheUpdater()
    {
        var installed = Path.GetDirectoryName(UpdateRunner.InstalledExe)!;
        Directory.CreateDirectory(installed);
        using var marker = new TempFolder();
        // Sets up the installed app at version 1.0.0 in the folder of UpdateRunner.InstalledExe,
        // plus a 1.0.1 package; both get the same marker path.
        UpdateTests.StandInApp(installed, "1.0.0", Path.Combine(marker.Path, "started"));
        var package = UpdateTests.Package("1.0.1", Path.Combine(marker.Path, "started"));
        // Listens on the port the initializer put into SOLNEVIK_ORIGIN, so UpdateClient reaches
        // it. Only Other answers, with the metadata and the installer.
        using var server = new TestPage(TestEnvironment.ReleasePort)
        {
            Other = (request, _) => request.Url!.AbsolutePath switch
            {
                "/windows/release" => (200, Encoding.UTF8.GetBytes(UpdateTests.Metadata("1.0.1", package))),
                "/windows/installer/1.0.1.msi" => (200, package),
                _ => (404, []),
            }
        };

        using var client = new UpdateClient();
        var release = await client.Check(Release.ParseVersion("1.0.0"), default);
        Assert.Equal("1.0.1", release!.Version);
        var percents = new List<int>();
        var updater = new Solnevik.Update.Updater();
        // SyncProgress collects each percent as it is reported, so the list is complete once Stage
        // returns; the last value must be 100.
        await updater.Stage(release, default, new SyncProgress<int>(percents.Add));
        Assert.Equal(100, percents.Last());

        // The staged release is the one folder under Updates that carries a ready marker. Its
        // request must pass ValidateRequest, and its msi must match the served bytes.
        var staged = Directory.GetDirectories(Path.Combine(UpdateRunner.DataDirectory, "Updates")).Single(d => File.Exists(Path.Combine(d, "ready")));
        var request = JsonSerializer.Deserialize<UpdateRequest>(File.ReadAllText(Path.Combine(staged, "request.json")))!;
        UpdateRunner.ValidateRequest(staged, request);
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(staged, "update.msi")));

        using var data = new TempFolder();
        // Apply writes the apply marker into the staged folder and writes the pending-update file,
        // with the given message, under the data folder.
        updater.Apply(data.Path, Path.Combine("Runtime", "update-pending.json"), "Обновление сохранено");
        Assert.True(File.Exists(Path.Combine(staged, "apply")));
        Assert.Equal("Обновление сохранено", JsonNode.Parse(File.ReadAllText(Path.Combine(data.Path, "Runtime", "update-pending.json")))!["message"]!.GetValue<string>());
    }

    /// <summary>
    /// Calls a private async MainWindow method by reflection on the UI thread and waits for its
    /// task; the int result exists only to fit Run's signature.
    /// </summary>
    private static Task Invoke(MainWindow window, string method) => UiThread.Shared.Run(async () =>
    {
        await (Task)typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null)!;
        return 0;
    });

    [Fact]
    public async Task RecoveryEventIsPostedOnceAndJournalled()
    {
        using var folder = new TempFolder();
        var posts = new List<(string Body, string? Event, string? Context)>();
        var status = 200;
        string id = "r1", accepted = "", message = "render-crash";
        using var page = new TestPage();
        // nativeDiagnostics accepts only the journal event whose id equals accepted. That starts
        // empty, so at first nothing is accepted.
        page.Answer = (method, input) => method switch
        {
            "nativeRecovery" => new { id, message, shopId = "shop1", deviceId = "device1", cashierId = "cashier1" },
            "diagnosticContext" => DesktopTests.Till(),
            "nativeDiagnostics" => new { accepted = input!["events"]!.AsArray().Select(e => e!["id"]!.GetValue<string>()).Where(e => e == accepted).ToArray() },
            _ => null,
        };
        page.Other = (request, body) =>
        {
            // Server posts arrive on pool threads, so the list is locked; each reply uses whatever
            // status holds at that moment.
            lock (posts) posts.Add((body, request.Headers[ClientDiagnostics.EventHeader], request.Headers[ClientDiagnostics.ContextHeader]));
            return (status, []);
        };
        var window = await DesktopTests.Start(UiThread.Shared, AppOptions.ForTest(page.Origin, folder.Path));
        await DesktopTests.Ready(window);

        await Invoke(window, "SendNativeDiagnostics");
        // Sending twice while the page reports the same recovery r1 must produce a single post.
        await Invoke(window, "SendNativeDiagnostics");
        var post = Assert.Single(posts);
        Assert.Equal(("render-crash", "render-crash"), (post.Body, post.Event));
        // The context header is base64url: - and _ go back to + and /, and padding brings the
        // length to a multiple of 4. For example, 10 characters get (4 - 2) % 4 = 2 equals signs.
        var context = Encoding.UTF8.GetString(Convert.FromBase64String(post.Context!.Replace('-', '+').Replace('_', '/') + "=="[..((4 - post.Context.Length % 4) % 4)]));
        Assert.Contains("\"cashierId\":\"cashier1\"", context);
        Assert.Equal("sent", page.Calls.Single(c => c.Method == "markNativeRecovery").Input!["status"]!.GetValue<string>());

        // The sent event is in the native journal until the page accepts it.
        NativeEvent Journalled() => NativeJournal.Batch().Single(e => e.Kind == "diagnostic" && e.Detail == "render-crash");
        // The first report accepts nothing, so the event stays journalled and its id can be read.
        // Once accepted holds that id, the next report drops the event.
        await Invoke(window, "ReportNativeDiagnosticsAsync");
        accepted = Journalled().Id;
        await Invoke(window, "ReportNativeDiagnosticsAsync");
        Assert.DoesNotContain(NativeJournal.Batch(), e => e.Id == accepted);

        // A refused post is marked failed and a dropped one too frees its id for the next try.
        (id, status) = ("r2", 500);
        await Invoke(window, "SendNativeDiagnostics");
        Assert.Contains(page.Calls, c => c.Method == "markNativeRecovery" && c.Input!["status"]!.GetValue<string>() == "failed");
        id = "r3";
        var origin = SolnevikServer.Origin;
        // SolnevikServer.Origin is static, so it is restored in finally even if the send throws.
        SolnevikServer.Origin = new Uri($"http://127.0.0.1:{TestEnvironment.FreePort()}/");
        try { await Invoke(window, "SendNativeDiagnostics"); }
        finally { SolnevikServer.Origin = origin; }
        // An event without text is not taken either.
        (id, message) = ("r4", " ");
        await Invoke(window, "SendNativeDiagnostics");
        foreach (var freed in new[] { "r2", "r3", "r4" })
        {
            // Each id can be reserved again only if its failed attempt released it; Complete then
            // releases the reservation this check took.
            Assert.True(DiagnosticChannel.Runtime.TryReserve(freed), freed);
            DiagnosticChannel.Runtime.Complete(freed, false);
        }
    }

    [Fact]
    public async Task FailedSnapshotLeavesTheUpdateAvailable()
    {
        using var folder = new TempFolder();
        using var page = new TestPage();
        var window = await DesktopTests.Start(UiThread.Shared, AppOptions.ForTest(page.Origin, folder.Path));
        await DesktopTests.Ready(window);
        // availableUpdate and updating are private, so the test sets and reads them by reflection
        // on the UI thread.
        var field = typeof(MainWindow).GetField("availableUpdate", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var release = new Release("9.0.0", "windows/installer/9.0.0.msi", new string('a', 64));
        await UiThread.Shared.Run(() => { field.SetValue(window, release); return 0; });

        var apply = Invoke(window, "ApplyUpdate");
        // ApplyUpdate shows a message box titled Solnevik and waits on it; the test closes the box
        // so the call can finish.
        var box = await DesktopTests.Eventually(UiThread.Shared, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Solnevik" && f != window));
        await UiThread.Shared.Run(() => { box.Close(); return 0; });
        await apply;
        // The release is still offered, and no update is marked as running.
        Assert.Same(release, await UiThread.Shared.Run(() => field.GetValue(window)));
        Assert.False((bool)typeof(MainWindow).GetField("updating", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!);
    }
}
