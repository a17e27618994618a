using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Solnevik.Desktop;
using Xunit;

namespace Solnevik.Tests;

/// <summary>
/// The WinForms thread with its message loop; tests run the window's code on it. Mono's WinForms keeps one such
/// thread a process, so every test shares it.
/// </summary>
internal sealed class UiThread
{
    private readonly SynchronizationContext context;

    public static UiThread Shared { get; } = new();

    private UiThread()
    {
        SynchronizationContext? created = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            created = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(created);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        context = created!;
    }

    public Task<T> Run<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        context.Post(async _ =>
        {
            try { done.SetResult(await work()); }
            catch (Exception error) { done.SetException(error); }
        }, null);
        return done.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    public Task<T> Run<T>(Func<T> work) => Run(() => Task.FromResult(work()));
}

/// <summary>The till page in a test: answers the bridge's {id, method, input} with {id, ok, result} from Answer.</summary>
internal sealed class TestPage : IDisposable
{
    private readonly RemoteTests.Server server = new();
    public Func<string, JsonNode?, object?> Answer = (_, _) => null;
    public readonly System.Collections.Concurrent.ConcurrentQueue<(string Method, JsonNode? Input)> Calls = new();

    public TestPage() => server.Answer = (_, _, body) =>
    {
        if (body is null) return (200, "page");
        var method = body["method"]!.GetValue<string>();
        Calls.Enqueue((method, body["input"]));
        try { return (200, new { id = body["id"]!.GetValue<long>(), ok = true, result = Answer(method, body["input"]) }); }
        catch (Exception error) { return (200, new { id = body["id"]!.GetValue<long>(), ok = false, error = error.Message }); }
    };

    public Uri Origin => server.Address;

    public void Dispose() => server.Dispose();
}

public class DesktopTests
{
    internal static async Task<MainWindow> Start(UiThread ui, AppOptions options,
        Func<ScaleSettings, Task<WorkerResponse>>? weightTestExchange = null)
    {
        var window = await ui.Run(() =>
        {
            var created = new MainWindow(options, weightTestExchange: weightTestExchange);
            created.Show();
            return created;
        });
        return window;
    }

    /// <summary>Ready's type is the desktop's own embedded polyfill, which another assembly cannot name.</summary>
    internal static Task Ready(MainWindow window)
    {
        object ready = window.Ready;
        return ((Task)ready.GetType().GetProperty("Task")!.GetValue(ready)).WaitAsync(TimeSpan.FromSeconds(30));
    }

    internal static object Till(string shop = "shop1", string device = "device1") => new { ok = true, shopId = shop, deviceId = device };

    [Fact]
    public async Task TillOpensItsPageAndCallsIt()
    {
        using var folder = new TempFolder();
        using var page = new TestPage { Answer = (method, _) => method == "weightContext" ? Till() : null };
        var ui = UiThread.Shared;
        var window = await Start(ui, AppOptions.ForTest(page.Origin, folder.Path));
        await Ready(window);

        Assert.Equal(("shop1", "device1"), await ui.Run(() => window.WeightContext()));
        Assert.Equal(MainWindow.WindowTitle, await ui.Run(() => window.Text));
    }

    [Fact]
    public async Task PageBridgeAndNoticeRules()
    {
        using var folder = new TempFolder();
        var menuAction = 1;
        using var page = new TestPage
        {
            Answer = (method, input) => method switch
            {
                "weightContext" => throw new InvalidOperationException("Касса закрыта"),
                "nativeRequest" => Interlocked.Exchange(ref menuAction, 0) == 1 ? new { action = "menu" } : new { action = "" },
                _ => null,
            }
        };
        var ui = UiThread.Shared;
        var window = await Start(ui, AppOptions.ForTest(page.Origin, folder.Path));
        await Ready(window);

        // The page's error comes back as the call's exception; a JSON null as null; input goes camelCase.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ui.Run(() => window.WeightContext()));
        Assert.Equal("Касса закрыта", error.Message);
        Assert.Null(await ui.Run(() => window.CallPage("stateSnapshot", new { ShopId = "s" })));
        Assert.Contains(page.Calls, call => call.Method == "stateSnapshot" && call.Input!["shopId"]!.GetValue<string>() == "s");

        // The web menu's "menu" action opens the native menu; one of its actions closes it.
        await ui.Run(async () => { await window.PollWebMenu(); return 0; });
        Assert.True(window.WebMenu);
        var menu = await Eventually(ui, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == MainWindow.MenuTitle));
        Assert.True(await ui.Run(() => window.MenuOpen));
        await ui.Run(() => { Buttons(menu).First(b => b.Text == "Проверить обновления").PerformClick(); return 0; });
        await Eventually(ui, () => window.MenuOpen ? null : "closed");

        // A page that cannot be reached leaves the notice with its retry.
        using var unreachable = new TestPage();
        var closed = unreachable.Origin;
        unreachable.Dispose();
        var failed = await Start(ui, AppOptions.ForTest(closed, Path.Combine(folder.Path, "other")));
        var retry = await Eventually(ui, () => Buttons(failed).FirstOrDefault(b => b.Text == "Повторить запуск" && b.Visible));
        Assert.False(Ready(failed).IsCompleted);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ui.Run(() => failed.CallPage("weightContext")));
    }

    internal static IEnumerable<Button> Buttons(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => c is Button b ? [b] : Buttons(c));

    internal static async Task<T> Eventually<T>(UiThread ui, Func<T?> find) where T : class
    {
        for (var i = 0; i < 200; i++)
        {
            if (await ui.Run(find) is { } found) return found;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }
}
