/*
 * Hosts the till page in WebView2 and drives several UI timers that query that page through
 * CallPage: forwarding diagnostics, checking and installing updates, and offering equipment setup.
 * It also scales the window's own buttons and notice panel to the screen. The flags initialized,
 * closing, updating and menuOpen are shared across these paths, and timer ticks check them so new
 * work does not start during shutdown, an install or an open dialog. Each repeating job keeps its
 * running Task in a field and starts again only after that task has completed, so runs of the same
 * job never overlap. An update install follows a fixed order: snapshot the page, back up store
 * files, stage the release, flush durable state, release the store lock, apply, then exit. If any
 * step fails, the backups are restored.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json;
using Solnevik.Scale;

namespace Solnevik.Desktop;

internal sealed partial class MainWindow : Form
{
    private readonly System.Windows.Forms.Timer diagnosticsTimer;
    /// <summary>
    /// Holds the running SendDiagnostics task. A tick starts a new one only after this task
    /// completes, so sends never overlap.
    /// </summary>
    private Task diagnosticsCycle = Task.CompletedTask;

    private readonly Button updateButton;
    private readonly System.Windows.Forms.Timer updateTimer;
    /// <summary>
    /// Cancels update checks and staging. CheckUpdates returns quietly only when this token caused
    /// the cancellation.
    /// </summary>
    private readonly CancellationTokenSource updateShutdown = new();
    /// <summary>
    /// The release found by the last network check, or null if none was found. Its Version is
    /// compared with each new result so an offer is journaled once per new version.
    /// </summary>
    private Solnevik.Update.Release? availableUpdate;
    private bool checkingUpdate;
    private bool updating;
    /// <summary>
    /// True when the page reports a waiting web update. Together with availableUpdate, it decides
    /// the header marker and the text of the manual-check message.
    /// </summary>
    private bool webUpdate;
    /// <summary>
    /// A UTC time. It starts at DateTime.MinValue, so the first check goes to the network registry.
    /// </summary>
    private DateTime nextUpdateCheck;

    private readonly System.Windows.Forms.Timer equipmentTimer;
    private bool equipmentPolling;
    /// <summary>
    /// Remembers shop and device pairs already offered in this process. The prompt file from
    /// EquipmentPromptFile remembers the same offer across restarts.
    /// </summary>
    private readonly HashSet<(string Shop, string Device)> equipmentOffered = [];

    // Их текст — API программы и книги сценариев UIA.
    public const string WindowTitle = "Solnevik — касса магазина";
    internal const string MenuTitle = "Меню Solnevik";
    private readonly AppOptions options;
    // --disable-features=IntensiveWakeUpThrottling,
    // CalculateNativeWinOcclusion для WebView2: помноженный отсчёт таймера,
    // остановка композитинга фоновых процессов и привязанных окон лишают сетевые
    // обещания причины выполняться в бюджете (Windows 10 и 11).
    internal const string BackgroundArguments = "--disable-background-timer-throttling " +
        "--disable-renderer-backgrounding --disable-backgrounding-occluded-windows " +
        "--disable-features=IntensiveWakeUpThrottling,CalculateNativeWinOcclusion";

    private readonly Button? menuButton;
    private readonly Button? minimizeButton;
    private readonly Panel notice;
    private readonly Label message;
    private readonly FlowLayoutPanel actions;
    private bool initialized;
    private bool initializing;
    private bool finalClose;
    private bool closing;
    private bool menuOpen;
    private bool minimized;
    private int failures;
    /// <summary>
    /// When set, this builds the dialog instead of the real one and lets automatic equipment offers
    /// run even in test mode.
    /// </summary>
    private readonly Func<Func<Task<(string Shop, string Device)>>, EquipmentConnectDialog>? equipmentTestFactory;
    private double pageZoom = 1;
    /// <summary>
    /// Starts at 0, which no real DeviceDpi equals, so the first FitToScreen call rescales the
    /// chrome even if the zoom did not change.
    /// </summary>
    private int chromeDpi;

    private readonly System.Windows.Forms.Timer paymentTimer;
    private Task paymentCycle = Task.CompletedTask;
    private int paymentGeneration;
    private string? paymentScope;

    private WebView2? printView;
    /// <summary>
    /// Allows one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim printLock = new(1, 1);
    /// <summary>
    /// A self-contained page sized for a 48 mm strip with zero page margin.
    /// </summary>
    private const string TestReceipt = "<!doctype html><html><head><meta charset=\"utf-8\"><style>" +
        "@page{size:auto;margin:0}body{width:48mm;margin:3mm;font:13px/1.35 Arial,sans-serif;color:#000}" +
        "h1{font-size:16px;margin:0 0 6px}</style></head><body><h1>Solnevik</h1>" +
        "<p>Проверка принтера чеков.</p><p>Если вы читаете это на ленте, касса печатает чеки сама, без окна печати Windows.</p></body></html>";

    private readonly System.Windows.Forms.Timer receiptTimer;
    private Task receiptCycle = Task.CompletedTask;
    private int receiptStatusGeneration;

    private readonly System.Windows.Forms.Timer scaleTimer;
    private readonly CancellationTokenSource scaleShutdown = new();
    private readonly StatusStrip scaleBar;
    private readonly ToolStripStatusLabel scaleStatus;
    private ScaleAutoQueue scaleQueue = ScaleAutoQueue.Empty;
    private string? loggedScaleFailure;
    private ScaleSettings? autoSettings;
    private Task scaleCycle = Task.CompletedTask;
    private int pageGeneration;
    private DateTime nextScaleReport;
    private readonly Func<ScaleSettings, string, ScaleCatalogue, ScalePreview[], Task<WorkerResponse>>? scaleTestExchange;
    private int queueGeneration;

    private readonly System.Windows.Forms.Timer weightTimer;
    private Task weightCycle = Task.CompletedTask;
    private readonly Func<ScaleSettings, Task<WorkerResponse>>? weightTestExchange;
    private DateTime nextWeightRestore;
    private (string Shop, string Device)? restoredWeightContext;
    private readonly WeightWorkCoordinator weightWork = new();
    private readonly ScaleWeightClient weightSession;

    private readonly System.Windows.Forms.Timer chromeTimer;
    private bool webMenu;
    private bool chromePolling;

    private void InitializeDiagnostics()
    {
        // Test mode skips both the launch journal entry and the diagnostics timer.
        if (options.Test)
        {
            return;
        }

        // Экспорт из WebView2 уже послал диагностику страницы; этот журнал хранит
        // время последнего жизненного запуска самой исполняемой программы.
        Solnevik.Update.NativeJournal.Started(ClientVersion);
        diagnosticsTimer.Tick += (_, _) =>
        {
            // Sends only after page initialization and never while closing, so CallPage is not
            // made against a page that is not ready.
            if (diagnosticsCycle.IsCompleted && !closing && initialized)
            {
                diagnosticsCycle = SendDiagnostics();
            }
        };
        diagnosticsTimer.Start();
    }

    /// <summary>
    /// Runs the two steps in sequence, so the diagnosticsCycle task covers both and the next tick
    /// waits for both.
    /// </summary>
    private async Task SendDiagnostics()
    {
        await SendNativeDiagnostics();
        await ReportNativeDiagnosticsAsync();
    }

    /// <summary>
    /// Asks the page for its pending recovery event and posts it to the server. The message goes
    /// both as the body and as an event header, and the encoded context goes in a second header.
    /// The page's entry is then marked sent or failed. Page or network failures are swallowed so
    /// the timer keeps running.
    /// </summary>
    private async Task SendNativeDiagnostics()
    {
        try
        {
            var state = await CallPage("nativeRecovery");
            // A missing idle property lets the send proceed. A non-boolean idle makes GetBoolean
            // throw, which the outer catch absorbs.
            if (state is not { ValueKind: JsonValueKind.Object }
                || state.Value.TryGetProperty("idle", out var idle) && idle.GetBoolean())
            {
                return;
            }
            if (!state.Value.TryGetProperty("id", out var recovery)
                || !state.Value.TryGetProperty("message", out var wire)
                || !state.Value.TryGetProperty("shopId", out var shop)
                || !state.Value.TryGetProperty("deviceId", out var device)
                || !state.Value.TryGetProperty("cashierId", out var cashier))
            {
                return;
            }
            var id = recovery.GetString();
            var text = wire.GetString();
            // TryReserve comes after the text check and before sending, so one recovery id is
            // posted at most once at a time; every path after a successful reservation calls
            // Complete.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(text)
                || !DiagnosticChannel.Runtime.TryReserve(id))
            {
                return;
            }
            // Non-string values such as JSON null become null in the context instead of failing
            // the send.
            var context = new ClientDiagnosticContext(ClientVersion,
                shop.ValueKind == JsonValueKind.String ? shop.GetString() : null,
                device.ValueKind == JsonValueKind.String ? device.GetString() : null,
                cashier.ValueKind == JsonValueKind.String ? cashier.GetString() : null);
            using var request = new HttpRequestMessage(HttpMethod.Post,
                SolnevikServer.Endpoint("/diagnostics/client-event"));
            request.Content = new StringContent(text);
            request.Headers.TryAddWithoutValidation(ClientDiagnostics.EventHeader, text);
            request.Headers.TryAddWithoutValidation(ClientDiagnostics.ContextHeader,
                ClientDiagnostics.EncodeHeader(context.Json()));
            try
            {
                using var response = await TillConnections.Client.SendAsync(request);
                var accepted = response.IsSuccessStatusCode;
                DiagnosticChannel.Runtime.Complete(id, accepted);
                if (accepted)
                {
                    // Only events the server accepted are written to the native journal.
                    Solnevik.Update.NativeJournal.RecordDiagnostic(context, text);
                }
                await CallPage("markNativeRecovery", new
                {
                    id,
                    status = response.IsSuccessStatusCode ? "sent" : "failed",
                    message = response.IsSuccessStatusCode
                        ? null
                        : response.ReasonPhrase
                });
            }
            catch
            {
                // A send failure still completes the reservation, as not accepted, and
                // markNativeRecovery is not called.
                DiagnosticChannel.Runtime.Complete(id, accepted: false);
            }
        }
        catch
        {
            // Страница может быть недоступна при сбое именно этого окна WebView2.
        }
    }

    private static string ClientVersion
    {
        get
        {
            var version = typeof(MainWindow).Assembly.GetName().Version!;
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>
    /// Toggles a class on the page's root element and sets a data attribute to the native version.
    /// A web-only update writes an empty string because availableUpdate is null.
    /// </summary>
    private async Task UpdateHeaderSpacing()
    {
        var offered = availableUpdate is not null || webUpdate;
        try
        {
            // Script is injected only after initialization and only into a source the options
            // allow.
            if (initialized && options.Allows(Browser.CoreWebView2.Source))
            {
                await Browser.CoreWebView2.ExecuteScriptAsync(
                    "document.documentElement.classList.toggle('solnevik-native-update'," + (offered ? "true" : "false") +
                    ");document.documentElement.dataset.solnevikUpdate=" + JsonSerializer.Serialize(availableUpdate?.Version ?? "") + ";");
            }
        }
        catch
        {
            // Кнопка уже скрыта и страница обновится после следующего размещения.
        }
    }

    private void InitializeUpdates()
    {
        updateButton.AutoSize = false;
        updateButton.MinimumSize = Size.Empty;
        // A base size at 96 DPI. FitToScreen later rescales it with Chrome.
        updateButton.Size = new Size(244, 38);
        updateButton.TabStop = false;
        updateButton.Visible = false;
        updateButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        Controls.Add(updateButton);
        // Places the button to the left of the minimize button before it is brought above the
        // browser.
        PositionMenu();
        updateButton.BringToFront();
        updateButton.Click += async (_, _) => await ApplyUpdate();
        updateTimer.Tick += async (_, _) => await CheckUpdates();
        if (!options.Test)
        {
            updateTimer.Start();
            // Сначала кассир должен увидеть свой кабинет: проверка обновления
            // не блокирует запуск и не меняет локальные данные.
            Shown += async (_, _) => await CheckUpdates();
        }
    }

    /// <summary>
    /// The timer and the Shown handler can both call this method, so checkingUpdate keeps calls
    /// from overlapping. Example: a network check at 10:00 sets the next one for 10:15, and ticks
    /// before then only ask the page for updateStatus. A failure moves the next check to 10:01. A
    /// manual call always hits the network.
    /// </summary>
    private async Task CheckUpdates(bool manual = false)
    {
        if (options.Test || checkingUpdate || updating || closing)
        {
            return;
        }
        checkingUpdate = true;
        var failed = false;
        // Страница опрашивается на каждом такте; сетевой реестр — не чаще раза
        // в 15 минут, после сбоя — через минуту.
        var checkWeb = manual || DateTime.UtcNow >= nextUpdateCheck;
        try
        {
            if (checkWeb)
            {
                using var client = new Solnevik.Update.UpdateClient();
                var found = await client.Check(Solnevik.Update.Release.ParseVersion(ClientVersion),
                    updateShutdown.Token);
                // Journals only a version different from the one already held, so repeated checks
                // do not log the same offer.
                if (found is not null && found.Version != availableUpdate?.Version)
                {
                    Solnevik.Update.NativeJournal.Record("update-offered", found.Version);
                }
                availableUpdate = found;
                nextUpdateCheck = DateTime.UtcNow.AddMinutes(15);
            }
            var web = await CallPage(checkWeb ? "checkWebUpdate" : "updateStatus");
            // If the waiting property is missing, GetProperty throws and the check counts as
            // failed.
            webUpdate = web?.ValueKind == JsonValueKind.Object && web.Value.GetProperty("waiting").GetBoolean();
        }
        catch (OperationCanceledException) when (updateShutdown.IsCancellationRequested) { return; }
        catch
        {
            failed = true;
            nextUpdateCheck = DateTime.UtcNow.AddMinutes(1);
        }
        finally
        {
            checkingUpdate = false;
        }
        // The form may have closed during the awaits above, so controls are not touched after
        // that.
        if (IsDisposed || closing)
        {
            return;
        }
        updateButton.Text = availableUpdate is null ? "Обновить Solnevik" : "Обновить Solnevik · " + availableUpdate.Version;
        ShowNativeChrome();
        await UpdateHeaderSpacing();
        if (manual)
        {
            // Tells the user where the button is: the web menu strip when webMenu is set,
            // otherwise the native top button.
            _ = MessageBox.Show(this, availableUpdate is not null || webUpdate
                    ? webMenu ? "Обновление готово. Нажмите «Обновить» в полосе под шапкой кассы: " +
                          "программа установит его и откроется снова."
                        : "Обновление готово. Нажмите «Обновить Solnevik» сверху: программа установит его " +
                          "и откроется снова."
                    : failed
                        ? "Сейчас не удалось проверить обновление. Проверьте связь и попробуйте снова."
                        : "Установлена актуальная версия клиента. Если веб-обновление ещё загружается, кнопка появится после его загрузки.",
                "Solnevik");
        }
    }

    private async Task ApplyUpdate()
    {
        // Re-entry is ignored, and so is a click when nothing is offered.
        if (updating || (availableUpdate is null && !webUpdate))
        {
            return;
        }
        Hashtable? previousStates = null;
        if (initialized)
        {
            try
            {
                // До сетевой загрузки фиксируем открытую смену. Веб-обновление
                // перезагружает страницу; сбой установки не превращается в
                // пропажу продаж между приложением, IndexedDB и журналом.
                var checkpoint = await CallPage("stateSnapshot");
                // A null snapshot is treated as a failure, so no backup is taken and the install
                // does not start.
                if (checkpoint is null)
                {
                    throw new InvalidOperationException("Store is unavailable.");
                }
                // Kept for Restore if staging or applying fails later.
                previousStates = StoreStateFiles.Backup(options.DataDirectory);
            }
            catch
            {
                _ = MessageBox.Show(this, "Не могу сохранить смену перед обновлением. Нажмите «Повторить запуск».",
                    "Solnevik");
                ShowNativeChrome();
                return;
            }
        }
        // Set only after the checkpoint succeeds. It blocks equipment ticks and new checks while
        // the install runs.
        updating = true;
        if (webUpdate)
        {
            // The page takes over the web update. The updating flag is not reset on this path.
            await CallPage("applyUpdate");
            return;
        }
        var release = availableUpdate!;
        try
        {
            var update = new Solnevik.Update.Updater();
            // Download progress goes to ReportDownload. Cancellation through updateShutdown lands
            // in the first catch.
            await update.Stage(release, updateShutdown.Token, new Progress<int>(ReportDownload));
            // Order matters: equipment is released and the page is told to close before the flush.
            // The store lock is released only after the flush reports Flushed, and any other
            // result throws before Apply.
            TillConnections.ReleaseEquipment();
            if (initialized)
            {
                await CallPage("prepareClose", null);
            }
            if (DurableState.Flush(options.DataDirectory, options.DataIdentity) != DurableState.FlushResult.Flushed)
            {
                throw new InvalidOperationException(
                    "Store storage did not confirm state synchronization; live updates were not applied.");
            }
            StoreLock.Release();

            // The pending-update file path is passed only when a page was running.
            var success = initialized
                ? Path.Combine(options.DataDirectory, "Runtime", "update-pending.json")
                : null;
            update.Apply(options.DataDirectory, success, "Обновление Solnevik сохранено. Нажмите «Повторить запуск».");
            ExitApplication();
        }
        catch (OperationCanceledException)
        {
            // Cancellation restores the backed-up store files without showing a message.
            Restore(previousStates);
            updating = false;
        }
        catch (Exception exception)
        {
            Restore(previousStates);
            Solnevik.Update.NativeJournal.Record("update-error", ClientLog.Message("update", exception, "Обновление не применено."));
            MessageBox.Show(this, exception.Message, "Solnevik");
            updating = false;
        }
    }

    private void InitializeEquipment()
    {
        equipmentTimer.Tick += async (_, _) =>
        {
            // Skips the tick while a notice, a dialog, an update or shutdown is active, or while
            // the previous poll is still running.
            if (equipmentPolling || !initialized || notice.Visible || menuOpen || closing || updating)
            {
                return;
            }
            equipmentPolling = true;
            try
            {
                var state = await CallPage("equipmentRequest");
                if (state is not { ValueKind: JsonValueKind.Object } value)
                {
                    return;
                }
                // shopId and deviceId must be strings. Otherwise an exception goes to the
                // diagnostic log below.
                var owner = (value.GetProperty("shopId").GetString()!,
                    value.GetProperty("deviceId").GetString()!);
                var request = value.TryGetProperty("id", out var id) ? id.GetString() : null;
                var prompt = EquipmentPromptFile(owner);
                // An automatic offer needs all of these: the page is idle, the pair has not been
                // offered in this run or on disk, and it has neither a saved weight connection nor
                // scale settings. A request id from the page bypasses all of these.
                var pendingDevice = (!options.Test || equipmentTestFactory is not null)
                    && value.GetProperty("idle").GetBoolean()
                    && !equipmentOffered.Contains(owner)
                    && !File.Exists(prompt)
                    && WeightConnection.ReadFor(options.DataDirectory, owner.Item1, owner.Item2) is null
                    && ScaleWorker.SettingsFor(options, owner.Item1, owner.Item2) is null;
                // Rechecked because the awaits above may have let a dialog, an update or a close
                // begin.
                if (menuOpen || closing || updating || (request is null && !pendingDevice))
                {
                    return;
                }
                menuOpen = true;
                // Background weight work is cancelled and every scale and weight task is awaited,
                // so no exchange is still running when the dialog opens.
                weightWork.CancelBackground();
                try
                {
                    await scaleCycle;
                    await weightCycle;
                    await weightWork.Background;
                    await weightSession.Stop();
                    var before = await WeightContext();
                    // If the page switched shop or device during the waits, nothing is offered and
                    // the request is left incomplete.
                    if (before != owner)
                    {
                        return;
                    }
                    if (request is not null)
                    {
                        await CallPage("completeEquipmentRequest", new
                        {
                            id = request,
                            shopId = owner.Item1,
                            deviceId = owner.Item2
                        });
                    }
                    // The offer is recorded in memory and on disk before the dialog opens, so a
                    // failure inside the dialog does not bring the prompt back.
                    equipmentOffered.Add(owner);
                    ScaleDeviceConnection.Write(prompt, new { offered = true });
                    await OpenEquipment(this);
                    return;
                }
                finally
                {
                    menuOpen = false;
                }
            }
            catch (Exception exception)
            {
                // Only an error code is logged, and the tick itself never throws.
                ScaleDiagnosticLog.Record(options.DataDirectory, "equipment-entry",
                    ScaleDiagnosticLog.Code(exception));
            }
            finally
            {
                equipmentPolling = false;
            }
        };
        equipmentTimer.Start();
        FormClosed += (_, _) => equipmentTimer.Dispose();
    }

    /// <summary>
    /// Names the file with the uppercase hex SHA-256 of the JSON array [shop, device]. Each pair
    /// maps to a fixed 64-character name with no path-unsafe characters.
    /// </summary>
    private string EquipmentPromptFile((string Shop, string Device) owner) =>
        Path.Combine(options.DataDirectory, "Rongta", "Onboarding",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { owner.Shop, owner.Device }))))
            + ".json");

    /// <summary>
    /// Pauses the page with prepareClose, shows the dialog modally, then always resumes the page.
    /// Web preferences open only when the dialog asked for them.
    /// </summary>
    private async Task OpenEquipment(IWin32Window owner)
    {
        await weightSession.Stop();
        await WeightContext();
        await CallPage("prepareClose", null);
        var preferences = false;
        try
        {
            using var dialog = equipmentTestFactory?.Invoke(WeightContext) ?? new EquipmentConnectDialog(
                options, WeightContext,
                catalogueSetup: parent =>
                {
                    using var scale = new ScaleDialog(this, options);
                    scale.ShowDialog(parent);
                },
                paymentSetup: async parent =>
                {
                    try
                    {
                        await OpenPaymentTerminals(parent);
                    }
                    catch
                    {
                        _ = MessageBox.Show(parent,
                            "Не удалось открыть подключение терминала. Проверьте вход в " +
                            "кассу и связь с Solnevik.", "Solnevik");
                    }
                });
            // Continuations run asynchronously, so the code after the await does not run inline
            // inside the BeginInvoke callback.
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // ShowDialog is posted to the message queue and runs in its own turn. The task reports
            // its end or exception back to this method.
            BeginInvoke(() =>
            {
                try
                {
                    dialog.ShowDialog(owner);
                    closed.TrySetResult();
                }
                catch (Exception exception)
                {
                    closed.TrySetException(exception);
                }
            });
            await closed.Task;
            preferences = dialog.OpenWebPreferences;
        }
        finally
        {
            // Resumes the page even if the dialog throws.
            await CallPage("resume", null);
        }
        if (preferences)
        {
            await CallPage("equipmentPreferences", null);
        }
    }

    private static WebView2 CreateBrowser() => new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(16, 16, 18)
    };

    internal WebView2 Browser { get; private set; } = null!;
    internal Button? MinimizeButton => minimizeButton;
    internal Button? MenuButton => menuButton;
    internal bool MenuOpen => menuOpen;
    internal TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal double PageZoom => pageZoom;

    /// <summary>
    /// Scales by both DPI and page zoom. Example: 100 px at 144 DPI and zoom 1.25 gives 187.5,
    /// which rounds to 188.
    /// </summary>
    private int Chrome(int pixels) => (int)Math.Round(pixels * DeviceDpi / 96.0 * pageZoom);
    /// <summary>
    /// Uses only the DPI factor, so the notice panel ignores page zoom.
    /// </summary>
    private int NoticeScale(int pixels) => WindowFit.Scale(pixels, WindowFit.Factor(DeviceDpi));

    private void FitToScreen(bool force = false)
    {
        // A minimized or zero-sized window has no meaningful zoom, so nothing changes.
        if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }
        var targetZoom = WindowFit.PageZoom(ClientSize.Width, ClientSize.Height, DeviceDpi);
        // A change smaller than .0005 is treated as no change, so small rounding differences do
        // not reset the browser zoom.
        var zoomChanged = Math.Abs(targetZoom - pageZoom) > .0005;
        if (force || zoomChanged)
        {
            try
            {
                if (!Browser.IsDisposed)
                {
                    Browser.ZoomFactor = targetZoom;
                }
            }
            catch
            {
                // Окно уже закрывается; WebView может быть недоступен.
            }
        }
        // A DPI change alone still rescales the chrome, even when the zoom is unchanged.
        if (!force && !zoomChanged && chromeDpi == DeviceDpi)
        {
            return;
        }
        pageZoom = targetZoom;
        chromeDpi = DeviceDpi;

        (minimizeButton!.Size, menuButton!.Size) = (new Size(Chrome(100), Chrome(38)), new Size(Chrome(100), Chrome(38)));
        updateButton.Size = new Size(Chrome(244), Chrome(38));
        message.Padding = new Padding(NoticeScale(48));
        actions.Height = NoticeScale(92);
        actions.Padding = new Padding(NoticeScale(24));
        foreach (Control action in actions.Controls)
        {
            FitNoticeAction(action);
        }
        PositionMenu();
    }

    private void FitNoticeAction(Control action)
    {
        action.MinimumSize = new Size(NoticeScale(180), NoticeScale(44));
        action.Margin = new Padding(NoticeScale(8));
        action.Padding = new Padding(NoticeScale(8), NoticeScale(4), NoticeScale(8), NoticeScale(4));
    }
    /// <summary>
    /// Lays out the buttons from right to left. Example: at 1920 px wide, 96 DPI and zoom 1, menu
    /// is at x=1808, minimize at 1700 and update at 1448, all at y=8. Each x is clamped to 0.
    /// </summary>
    private void PositionMenu()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            return;
        }

        menuButton!.Location = new Point(Math.Max(0, ClientSize.Width - menuButton.Width - Chrome(12)), Chrome(8));
        minimizeButton!.Location = new Point(Math.Max(0, menuButton.Left - minimizeButton.Width - Chrome(8)), Chrome(8));
        updateButton.Location = new Point(Math.Max(0, minimizeButton.Left - updateButton.Width - Chrome(8)), Chrome(8));
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // WS_MINIMIZEBOX; без WS_THICKFRAME и WS_MAXIMIZEBOX.
            parameters.Style = (parameters.Style | 0x20000) & ~0x50000;
            return parameters;
        }
    }

    internal void Minimize()
    {
        // Does nothing once the window is disposed or its final close has begun.
        if (IsDisposed || finalClose)
        {
            return;
        }
        WindowState = FormWindowState.Minimized;
    }

    private void OnWindowStateResize()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            minimized = true;
            return;
        }
        // On restore, the window is reset to the primary screen bounds. The browser gets focus in
        // a later message turn, unless a notice or menu owns the input.
        if (minimized && WindowState == FormWindowState.Normal)
        {
            minimized = false;
            var area = Screen.PrimaryScreen!.Bounds;
            if (Bounds != area)
            {
                Bounds = area;
            }
            if (!notice.Visible && !menuOpen)
            {
                BeginInvoke(() =>
                {
                    if (!Browser.IsDisposed && WindowState != FormWindowState.Minimized)
                    {
                        Browser.Focus();
                    }
                });
            }
        }

        FitToScreen();
        PositionMenu();
    }

    private void ShowNotice(string text, bool retry = true)
    {
        message.Text = text;
        // Old actions are disposed first so repeated notices do not pile up buttons or their handles.
        while (actions.Controls.Count > 0) actions.Controls[0].Dispose();
        // With retry false, only the close action is offered.
        if (retry)
        {
            AddAction(actions, "Повторить запуск", async () => await Retry());
        }
        AddAction(actions, "Закрыть Solnevik", async () => await RequestClose());
        notice.Visible = true;
        notice.BringToFront();
        ShowNativeChrome();
        // Keeps the window buttons above the notice so the user can still minimize or open the
        // menu.
        minimizeButton!.BringToFront();
        menuButton!.BringToFront();
    }

    /// <summary>
    /// Base sizes at 96 DPI. Buttons placed in the notice panel are rescaled by FitNoticeAction.
    /// </summary>
    internal static Button CreateActionButton(string text) => new()
    {
        Text = text,
        AccessibleName = text,
        AutoSize = true,
        MinimumSize = new Size(180, 44),
        Margin = new Padding(8),
        Padding = new Padding(8, 4, 8, 4),
        FlatStyle = FlatStyle.Standard,
        UseVisualStyleBackColor = true,
        BackColor = SystemColors.Control,
        ForeColor = SystemColors.ControlText
    };

    private static void AddAction(Control parent, string text, Func<Task> action) =>
        parent.Controls.Add(ActionButton(text, action));

    private static Button ActionButton(string text, Func<Task> action)
    {
        var button = CreateActionButton(text);
        button.Click += async (_, _) =>
        {
            // The button is disabled while its action runs, so double clicks do not start it
            // twice.
            button.Enabled = false;
            try
            {
                await action();
            }
            catch (Exception exception)
            {
                MessageBox.Show(ClientLog.Message("action", exception,
                    "Действие не выполнено. Данные сохранены; попробуйте ещё раз."), "Solnevik");
            }
            finally
            {
                // ShowNotice may have disposed this button while its action ran, so it is
                // re-enabled only if it still exists.
                if (!button.IsDisposed)
                {
                    button.Enabled = true;
                }
            }
        };
        return button;
    }
}
