/*
 * Runs the desktop window against a loopback page server. Each test creates a TestPage whose
 * Answer decides what the page replies to bridge calls. It then starts a MainWindow on the shared
 * UiThread and drives it only through UiThread.Run, because the window's controls belong to that
 * thread. Start and Ready bring a window up and wait for its page. Eventually polls the UI thread
 * until a form, button or state appears, and Buttons walks a control tree. The window-fit and
 * client-log rules are checked as plain static calls.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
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

    /// <summary>
    /// Starts the loop on a background STA thread and blocks until that thread has installed its
    /// WinForms context, so Run never posts to an unset context. IsBackground lets the process end
    /// while the loop is still running.
    /// </summary>
    private UiThread()
    {
        SynchronizationContext? created = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            created = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(created);
            ready.Set();
            // Application.Run without a form keeps pumping until the thread exits, so every window
            // the tests create later is served by this one loop.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        context = created!;
    }

    /// <summary>
    /// Posts the work to the loop and returns a task for its result or exception; awaits inside
    /// work resume on the UI thread. RunContinuationsAsynchronously keeps the test's continuation
    /// off the UI thread when the result is set.
    /// </summary>
    public Task<T> Run<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        context.Post(async _ =>
        {
            try { done.SetResult(await work()); }
            catch (Exception error) { done.SetException(error); }
        }, null);
        // After 60 seconds the caller gets a TimeoutException, while the posted work goes on
        // running on the loop.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// work() is evaluated inside the posted lambda, so its exception also ends up in the returned
    /// task rather than on the caller's thread.
    /// </summary>
    public Task<T> Run<T>(Func<T> work) => Run(() => Task.FromResult(work()));
}

/// <summary>
/// The till page in a test: a loopback listener (on a free port, or the given one) that answers each bridge message
/// {id, method, input} with {id, ok, result} from Answer, or {id, ok: false, error} when Answer throws.
/// </summary>
internal sealed class TestPage : IDisposable
{
    private readonly HttpListener listener = new();
    public Func<string, JsonNode?, object?> Answer = (_, _) => null;
    /// <summary>
    /// Every bridge message is queued before Answer runs, so a test can see a call whose answer is
    /// still blocked.
    /// </summary>
    public readonly ConcurrentQueue<(long Id, string Method, JsonNode? Input)> Calls = new();

    public TestPage(int port = 0)
    {
        Origin = new Uri($"http://127.0.0.1:{(port == 0 ? TestEnvironment.FreePort() : port)}/");
        listener.Prefixes.Add(Origin.ToString());
        listener.Start();
        // GetContextAsync throws once Dispose closes the listener, which ends the accept loop.
        // Each request is served on its own task, so one held answer does not stall the others.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    public Uri Origin { get; }

    /// <summary>Answers any path but the page's.</summary>
    public Func<HttpListenerRequest, string, (int Status, byte[] Body)> Other = (_, _) => (404, []);

    private void Serve(HttpListenerContext context)
    {
        var text = new StreamReader(context.Request.InputStream).ReadToEnd();
        // Any path but the root goes to Other, together with the request body.
        if (context.Request.Url!.AbsolutePath != "/")
        {
            var other = Other(context.Request, text);
            context.Response.StatusCode = other.Status;
            context.Response.OutputStream.Write(other.Body, 0, other.Body.Length);
            context.Response.Close();
            return;
        }
        // An empty body, as a plain GET has, gets the JSON string "page". A non-empty body is read
        // as a bridge message and must carry id and method.
        object reply = "page";
        if (text.Length > 0 && JsonNode.Parse(text) is { } body)
        {
            var (id, method) = (body["id"]!.GetValue<long>(), body["method"]!.GetValue<string>());
            Calls.Enqueue((id, method, body["input"]));
            // The reply is serialized from its runtime type, so whatever Answer returns becomes
            // result, and a null from Answer becomes a JSON null.
            try { reply = new { id, ok = true, result = Answer(method, body["input"]) }; }
            catch (Exception error) { reply = new { id, ok = false, error = error.Message }; }
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        // Writing fails with HttpListenerException once the listener is closed or the client has
        // gone; that reply is then dropped.
        try
        {
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (HttpListenerException)
        {
        }
    }

    public void Dispose() => listener.Close();
}

public class DesktopTests
{
    /// <summary>
    /// The window is built and shown on the UI thread, since its controls can only be touched
    /// there; weightTestExchange is passed straight to the constructor.
    /// </summary>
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
        // Reads the Task property by reflection and waits at most 30 seconds for the window's page
        // to become ready.
        object ready = window.Ready;
        return ((Task)ready.GetType().GetProperty("Task")!.GetValue(ready)).WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// The reply a till gives to weightContext; WeightContext turns it into the (shop, device) pair
    /// the tests assert.
    /// </summary>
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
    }

    [Fact]
    public async Task PageBridgeAndNoticeRules()
    {
        using var folder = new TempFolder();
        // Holds 1 until the first nativeRequest. Interlocked.Exchange hands out the menu action
        // only once, so later polls get an empty action.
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
        // The input new { ShopId = "s" } must reach the page as shopId.
        Assert.Null(await ui.Run(() => window.CallPage("stateSnapshot", new { ShopId = "s" })));
        Assert.Contains(page.Calls, call => call.Method == "stateSnapshot" && call.Input!["shopId"]!.GetValue<string>() == "s");

        // The web menu's "menu" action opens the native menu; one of its actions closes it.
        await ui.Run(async () => { await window.PollWebMenu(); return 0; });
        Assert.True(window.WebMenu);
        // The native menu is a separate form, found by its title among the open forms.
        var menu = await Eventually(ui, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == MainWindow.MenuTitle));
        Assert.True(await ui.Run(() => window.MenuOpen));
        await ui.Run(() => { Buttons(menu).First(b => b.Text == "Проверить обновления").PerformClick(); return 0; });
        // Eventually needs a non-null reference result, so a closed menu is reported as the string
        // "closed".
        await Eventually(ui, () => window.MenuOpen ? null : "closed");


        // A message from another origin is ignored; a page that never answers times out; a reload fails what waits.
        using var held = new ManualResetEventSlim();
        // The server task for "held" blocks until held is set or 60 seconds pass, so the call
        // stays pending.
        page.Answer = (method, _) => { if (method == "held") held.Wait(TimeSpan.FromSeconds(60)); return null; };
        var foreign = ui.Run(() => window.CallPage("held"));
        // Waits until the page has logged the call, then takes its id, boxed because Eventually
        // needs a reference type.
        var id = (await Eventually(ui, () => page.Calls.Where(c => c.Method == "held").Select(c => (long?)c.Id).FirstOrDefault() is { } found ? (object)found : null));
        // Feeds PageMessage a well-formed answer that carries the pending id but comes from a
        // foreign origin; the call must stay pending.
        await ui.Run(() => typeof(MainWindow).GetMethod("PageMessage", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window,
            [null, new CoreWebView2WebMessageReceivedEventArgs("http://elsewhere.example/", $"{{\"id\":{id},\"ok\":true,\"result\":1}}")]));
        await Task.Delay(500);
        Assert.False(foreign.IsCompleted);
        // Since no answer ever comes, the call ends in an OperationCanceledException or a type
        // derived from it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => foreign);
        var reloaded = ui.Run(() => window.CallPage("held"));
        await Task.Delay(500);
        // Navigating again while the second call waits makes that call fail with IOException.
        await ui.Run(() => { window.Browser.CoreWebView2.Navigate(page.Origin.ToString()); return 0; });
        await Assert.ThrowsAsync<IOException>(() => reloaded);
        // Releases the server tasks still blocked on held.
        held.Set();
    }

    [Fact]
    public async Task NoticeOffersRetryUntilThePageAnswers()
    {
        using var folder = new TempFolder();
        var ui = UiThread.Shared;
        // A TestPage is opened and closed only to obtain a loopback port that nothing now listens
        // on, so the window's first load fails.
        var port = new TestPage();
        var origin = port.Origin;
        port.Dispose();
        var window = await Start(ui, AppOptions.ForTest(origin, folder.Path));
        var retry = await Eventually(ui, () => Buttons(window).FirstOrDefault(b => b.Text == "Повторить запуск" && b.Visible));
        Assert.Contains(Buttons(window), b => b.Text == "Закрыть Solnevik");
        // Until the page has loaded, CallPage throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ui.Run(() => window.CallPage("weightContext")));

        // A page on the same port answers now; clicking retry reloads it, and the retry button
        // hides itself.
        using var page = new TestPage(origin.Port) { Answer = (method, _) => method == "weightContext" ? Till() : null };
        await ui.Run(() => { retry.PerformClick(); return 0; });
        await Ready(window);
        Assert.Equal(("shop1", "device1"), await ui.Run(() => window.WeightContext()));
        Assert.False(retry.Visible);
    }

    [Fact]
    public void WindowFitAndClientLogRules()
    {
        // Dialogs keep a margin on the screen but never shrink below 320x240.
        Assert.Equal(new Size(1248, 700), WindowFit.Fit(new Size(2000, 700), new Rectangle(0, 0, 1280, 1024)));
        Assert.Equal(new Size(320, 240), WindowFit.Fit(new Size(900, 700), new Rectangle(0, 0, 300, 200)));
        // The 1024x768 page fits the window, floored to three decimals, between 1/scale (or 0.5) and 1.
        Assert.Equal(0.781, WindowFit.PageZoom(1200, 900, 144));
        Assert.Equal(1, WindowFit.PageZoom(1920, 1080, 96));
        Assert.Equal(1, WindowFit.PageZoom(300, 200, 96));
        // At 192 DPI the scale is 2, so the lower bound is 0.5 and a 300x200 window still zooms at
        // 0.5; at 96 DPI the lower bound is 1.
        Assert.Equal(0.5, WindowFit.PageZoom(300, 200, 192));
        // A zero width gives a zoom of 1.
        Assert.Equal(1, WindowFit.PageZoom(0, 900, 96));
        // 1536x1152 at a scale of 1.5 and zoom 1 gives 1024x768 page pixels.
        Assert.Equal(new Size(1024, 768), WindowFit.PageViewport(1536, 1152, 144, 1));

        using var folder = new TempFolder();
        // ClientLog.Directory is static, so this sends the log of the whole run to the temp
        // folder.
        ClientLog.Directory = folder.Path;
        // A Russian message is passed through, while an English one gives way to the fallback
        // text; the log file records the exception type.
        Assert.Equal("Касса закрыта", ClientLog.Message("test", new IOException("Касса закрыта"), "запасной"));
        Assert.Equal("запасной", ClientLog.Message("test", new IOException("Disk full"), "запасной"));
        Assert.True(ClientLog.IsRussian("Ёлка"));
        Assert.Contains("System.IO.IOException", File.ReadAllText(Path.Combine(folder.Path, "Diagnostics", "client-errors.log")));
    }

    /// <summary>
    /// Walks the control tree depth-first and collects every Button, nested ones included.
    /// </summary>
    internal static IEnumerable<Button> Buttons(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => c is Button b ? [b] : Buttons(c));

    /// <summary>
    /// Polls find on the UI thread up to 200 times, 100 ms apart, which is about 20 seconds plus
    /// the calls themselves. Throws TimeoutException if find never returns non-null.
    /// </summary>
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
