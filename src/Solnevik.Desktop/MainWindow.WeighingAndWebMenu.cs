/*
 * Part of the main window that services weight requests coming from the web page, restores the
 * scale connection, and lets the page drive the window's chrome and menu actions. PollWeight asks
 * the page for a pending request. With no request it keeps the weight session alive and, at most
 * every 30 seconds, starts a background recovery. With a request it reads through weightWork and
 * reports the result back to the same page generation. A timer drives PollWebMenu, which asks the
 * page for a native action, shows or hides the native buttons, and posts menu, print and update
 * work to the UI thread.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Drawing.Printing;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Solnevik.Payment;
using Solnevik.Scale;
using Solnevik.Update;

namespace Solnevik.Desktop;

internal sealed partial class MainWindow : Form
{
    private async Task PollWeight()
    {
        try
        {
            // Captured before any await so that a reply meant for a page that has since reloaded
            // is dropped by the generation check further down.
            var generation = pageGeneration;
            // The linked source cancels on scale shutdown or after one second, whichever comes
            // first. The limit covers the page call, the keep-alive and the context lookup, but
            // not the weight read itself, which uses scaleShutdown.Token.
            using var poll = CancellationTokenSource.CreateLinkedTokenSource(scaleShutdown.Token);
            poll.CancelAfter(TimeSpan.FromSeconds(1));
            var requestValue = await CallPage("weightRequest", null, poll.Token);
            // Any non-object result, including null, means the page has no pending request.
            if (requestValue is not { ValueKind: JsonValueKind.Object } request)
            {
                await KeepWeightSession(poll.Token);
                if (weightSession.Active) return;
                // Background recovery starts only when no test exchange is running, weightWork is
                // idle, the scale cycle has finished and the throttle time has passed.
                if (weightTestExchange is null && !weightWork.Busy && scaleCycle.IsCompleted
                    && DateTime.UtcNow >= nextWeightRestore)
                {
                    // The next allowed attempt is moved 30 seconds ahead before awaiting, so polls
                    // that follow within that window skip recovery even if this attempt is still
                    // running.
                    nextWeightRestore = DateTime.UtcNow.AddSeconds(30);
                    var context = await WeightContext(poll.Token);
                    // Recovery runs only when the current context differs from the one last
                    // restored.
                    if (restoredWeightContext != context)
                    {
                        weightWork.StartBackground(async token =>
                        {
                            if (await RecoverWeightSession(shop: null, device: null, refresh: false,
                                    readWeight: false, saveIdentity: true, token) != null)
                                await weightSession.Stop();
                        }, scaleShutdown.Token, error =>
                        {
                            // Background failures go to the diagnostic log only; the page is not
                            // told about them.
                            ScaleDiagnosticLog.Record(options.DataDirectory, "background-recovery",
                                ScaleDiagnosticLog.Code(error), null,
                                ScaleDiagnosticLog.Message(error, "Восстановление связи не завершено."));
                        });
                    }
                }
                return;
            }
            // A missing or non-string id, shopId or deviceId throws here and lands in the outer
            // catch, which stops the session without replying to the page.
            var id = request.GetProperty("id").GetString();
            var shop = request.GetProperty("shopId").GetString();
            var device = request.GetProperty("deviceId").GetString();
            // captureId is optional; a non-string value counts as absent.
            var capture = request.TryGetProperty("captureId", out var current)
                && current.ValueKind == JsonValueKind.String ? current.GetString() : null;
            WorkerResponse response;
            // Assigned inside ReadForRequest so the catch blocks can log the saved address even
            // when the read fails; it stays null if no saved connection exists.
            WeightConnection? connection = null;

            async Task<WorkerResponse> ReadForRequest(CancellationToken activeToken)
            {
                connection = WeightConnection.ReadFor(options.DataDirectory, shop!, device!);
                return await ReadWeight(shop!, device!, capture ?? "", id!, activeToken);
            }

            try
            {
                response = await weightWork.Request(async token =>
                {
                    // Without a capture id the read runs directly. Otherwise WeightCaptureGuard
                    // wraps it with a check that the request is still current for this id, capture
                    // and generation.
                    if (string.IsNullOrEmpty(capture))
                        return await ReadForRequest(token);
                    return await WeightCaptureGuard.Run(ReadForRequest,
                        check => CurrentWeightRequest(id, capture, generation, check), token);
                }, scaleShutdown.Token);
            }
            catch (OperationCanceledException)
            {
                // After a timeout, restoredWeightContext is cleared and nextWeightRestore is reset
                // to MinValue. The next idle poll then finds a context mismatch and tries recovery
                // at once instead of waiting 30 seconds.
                await weightSession.Stop();
                restoredWeightContext = null;
                nextWeightRestore = DateTime.MinValue;
                response = new WorkerResponse(false,
                    "Связь не восстановлена за время запроса. Solnevik продолжит поиск в фоне. Повторите чтение позже или укажите IP в «Оборудование» и сохраните отчёт.",
                    null, null);
                ScaleDiagnosticLog.Record(options.DataDirectory, "weight-request", "deadline",
                    connection?.Address, null);
            }
            catch (Exception error)
            {
                await weightSession.Stop();
                restoredWeightContext = null;
                nextWeightRestore = DateTime.MinValue;
                response = new WorkerResponse(false, ScaleDiagnosticLog.Message(error,
                    "Не удалось прочитать вес. Сохраните отчёт в «Оборудование»."), null, null);
                ScaleDiagnosticLog.Record(options.DataDirectory, "weight-request",
                    ScaleDiagnosticLog.Code(error), connection?.Address, response.Message);
            }
            // The result is discarded if the page reloaded, the window is closing or the scale is
            // shutting down.
            if (pageGeneration != generation || closing || scaleShutdown.IsCancellationRequested) return;
            await CallPage("completeWeightRequest", new
            {
                id,
                shopId = shop,
                deviceId = device,
                ok = response.Ok,
                message = response.Message,
                weightMilli = response.WeightMilli
            });
        }
        catch
        {
            // Every other failure, including failed page calls, ends the weight session and is
            // swallowed so the polling caller is not faulted.
            await weightSession.Stop();
        }
    }

    /// <summary>
    /// Loads the saved connection and resolves it through WeightReconnect, falling back to network
    /// discovery. The resolved connection is kept only if the cashier context and saved settings
    /// are unchanged at the end.
    /// </summary>
    private async Task<WeightConnection> RestoreWeight(string? shop, string? device,
        bool readWeight = true, CancellationToken token = default)
    {
        var saved = WeightConnection.ReadFor(options.DataDirectory, shop, device)
            ?? throw new InvalidDataException("Подключите весы через «Оборудование».");
        var resolved = await WeightReconnect.Resolve(saved, Identity,
            cancellation => ScaleNetworkDiscovery.Find(options, cancellation), token);
        // A physical read and identity check happen when readWeight is set or the resolved
        // connection differs from the saved one. Otherwise the saved connection is returned as it
        // is.
        if (readWeight || resolved != saved)
        {
            await weightSession.Stop();
            ScaleWorker.RequireWeight(await ScaleWorker.Run(options,
                new ScaleSettings(shop, resolved.Address, resolved.DriverDirectory,
                    false, false, 0, 0, false,
                    "", "", resolved.HardwareAddress), "weight", null,
                null, token));
            await WeightReconnect.CheckIdentity(resolved, Identity, token);
        }
        var after = await WeightContext(token);
        // The context and saved connection are checked again after all awaits. If either changed
        // meanwhile, an exception is thrown and the resolved connection is not saved.
        if (after != (shop, device)
            || WeightConnection.ReadFor(options.DataDirectory, shop, device) != saved)
            throw new InvalidDataException("Касса или настройки изменились. Повторите чтение.");
        // Checked last, so a cancelled call never writes the settings file.
        token.ThrowIfCancellationRequested();
        if (resolved != saved) WeightConnection.Save(options.DataDirectory, resolved);
        return resolved;
    }

    internal bool WebMenu => webMenu;
    /// <summary>
    /// Accumulates semicolon-separated action names and error type names from PollWebMenu and the
    /// work it posts.
    /// </summary>
    internal string? WebMenuTrace { get; private set; }

    private void InitializeWebMenu()
    {
        // Ticks can fire while an earlier async poll is still awaiting; PollWebMenu's
        // chromePolling flag discards those overlapping ticks.
        chromeTimer.Tick += async (_, _) => await PollWebMenu();
        chromeTimer.Start();
        FormClosed += (_, _) => chromeTimer.Dispose();
    }

    internal async Task PollWebMenu()
    {
        if (chromePolling || !initialized || closing || finalClose || menuOpen || updating) return;
        chromePolling = true;
        try
        {
            JsonElement? value = null;
            // While the notice is visible the page is not asked. value stays null, so supported
            // becomes false and the native buttons return.
            if (!notice.Visible)
                value = await CallPage("nativeRequest", null);
            var supported = value is { ValueKind: JsonValueKind.Object };
            // The native chrome is toggled only when support changes; header spacing is
            // recalculated on the switch to the web menu.
            if (supported != webMenu)
            {
                webMenu = supported;
                ShowNativeChrome();
                if (webMenu) await UpdateHeaderSpacing();
            }
            if (!supported) return;
            // menuOpen or updating may have become true during the page call; the action is then
            // recorded as skipped and dropped.
            if (menuOpen || updating)
            {
                if (value!.Value.TryGetProperty("action", out var skipped)
                    && skipped.ValueKind == JsonValueKind.String)
                    WebMenuTrace += "skipped:" + skipped.GetString() + ";";
                return;
            }
            var action = value!.Value.TryGetProperty("action", out var current)
                && current.ValueKind == JsonValueKind.String ? current.GetString() : null;
            if (action != null) WebMenuTrace += action + ";";
            switch (action)
            {
                case "minimize":
                    Minimize();
                    break;
                case "menu":
                    // Posted with BeginInvoke so this poll returns and clears chromePolling
                    // without waiting for the menu to finish.
                    BeginInvoke(async () =>
                    {
                        try
                        {
                            await OpenMenu();
                        }
                        catch (Exception error)
                        {
                            WebMenuTrace += "menu-error:" + error.GetType().Name + ";";
                            ClientLog.Record("menu", error);
                        }
                    });
                    break;
                case "print":
                    // Cloned so the request stays usable after the posted callback runs,
                    // independent of the page result's underlying JSON document.
                    var request = value.Value.Clone();
                    BeginInvoke(async () =>
                    {
                        try
                        {
                            await PrintRequested(request);
                        }
                        catch (Exception error)
                        {
                            WebMenuTrace += "print-error:" + error.GetType().Name + ";";
                        }
                    });
                    break;
                case "update":
                    BeginInvoke(async () =>
                    {
                        try
                        {
                            await ApplyUpdate();
                        }
                        catch (Exception error)
                        {
                            WebMenuTrace += "update-error:" + error.GetType().Name + ";";
                            ClientLog.Record("update", error);
                        }
                    });
                    break;
            }
        }
        catch (Exception error)
        {
            WebMenuTrace += "error:" + error.GetType().Name + ";";
        }
        finally
        {
            chromePolling = false;
        }
    }

    private void ShowNativeChrome()
    {
        // Example: with webMenu true and no notice the buttons hide; if a notice appears they show
        // again.
        var visible = !webMenu || notice.Visible;
        menuButton.Visible = visible;
        minimizeButton.Visible = visible;
        // The update button also needs a known available update or a web update flag.
        updateButton.Visible = visible && (availableUpdate != null || webUpdate);
        if (visible)
        {
            minimizeButton.BringToFront();
            menuButton.BringToFront();
            updateButton.BringToFront();
        }
    }

    private async Task SetUpdateText(string text, string? page = null)
    {
        updateButton.Text = text;
        try
        {
            // The update state is written into the page only when the current page source is
            // allowed by options. The value is JSON-encoded into a data attribute, and page can
            // override the visible text.
            if (initialized && options.Allows(Browser.CoreWebView2.Source))
                await Browser.CoreWebView2.ExecuteScriptAsync("document.documentElement.dataset.solnevikUpdateState="
                    + JsonSerializer.Serialize(page ?? text));
        }
        catch
        {
            // A page transition cannot cancel a native download/install attempt.
        }
    }

    private void ReportDownload(int percent)
    {
        // The returned task is not awaited, so the progress callback does not wait for the page
        // script.
        if (!IsDisposed && !closing) SetUpdateText($"Скачиваем Solnevik · {percent}%");
    }

    private void NoticeControlAdded(object? _, ControlEventArgs e)
    {
        if (e.Control is not null) FitNoticeAction(e.Control);
    }

    private void MinimizeClick(object? _, EventArgs __) => Minimize();

    private void Form_Resize(object? _, EventArgs __) => OnWindowStateResize();

    private async void OpenMenuClick(object? _, EventArgs __) => await OpenMenu();

    private async void Form_Load(object? _, EventArgs __) => await InitializeBrowser();

    private async void Form_Closing(object? _, FormClosingEventArgs e)
    {
        if (finalClose) return;
        // Cancel must be set before the first await: the handler is async void, so the form reads
        // e.Cancel as soon as the handler yields.
        e.Cancel = true;
        if (e.CloseReason == CloseReason.WindowsShutDown)
        {
            try
            {
                // The page gets two seconds to prepare; a timeout or script failure is ignored so
                // shutdown still proceeds.
                await CallPage("prepareClose", null).WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }
            await Shutdown();
            return;
        }
        await RequestClose();
    }

    private async void Form_KeyDown(object? _, KeyEventArgs e)
    {
        // Ctrl+Shift+Q opens the menu from the keyboard.
        if (e.Control && e.Shift && e.KeyCode == Keys.Q)
        {
            e.Handled = true;
            await OpenMenu();
        }
    }

    private void Form_DpiChanged(object? _, DpiChangedEventArgs __)
    {
        // Posted so the bounds are corrected after the DPI change has been handled.
        BeginInvoke(() =>
        {
            if (IsDisposed || WindowState == FormWindowState.Minimized) return;
            // Windows may shrink a monitor-sized form around its new DPI rectangle;
            // restore the exact monitor bounds before applying our own constraints.
            var screen = Screen.PrimaryScreen!.Bounds;
            if (Bounds != screen) Bounds = screen;
            FitToScreen(true);
        });
    }

    /// <summary>
    /// Passed to WeightReconnect as the delegate that reads a scale's identity at a given address.
    /// </summary>
    private Task<string> Identity(string address, CancellationToken cancellation) =>
        ScaleNetworkDiscovery.Identity(options, address, cancellation);
}
