/*
 * Handles three jobs for the main window: turning on encrypted receipt copies on another drive and
 * opening such copies, running the automatic scale send queue, and keeping the weighing session
 * tied to the page's current context. The receipt dialog sends the page "prepareClose" before it
 * opens and "resume" after it closes. Two timers start PollScales and PollWeight. A new cycle
 * starts only after the previous one has finished and while menuOpen, closing and the shutdown
 * token are clear. OpenScaleQueue sets menuOpen and waits for in-flight cycles. pageGeneration
 * ties queues, scopes and weight requests to one page load, so anything from before a reload stops
 * matching.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Solnevik.Payment;
using Solnevik.Scale;
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Solnevik.Desktop;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// Shows the modal receipt copy dialog. The try starts only after "prepareClose" has completed,
    /// so "resume" runs once that call succeeds, even if building or showing the dialog throws.
    /// </summary>
    private async Task ConfigureReceiptProtection()
    {
        await CallPage("prepareClose");
        try
        {
            using var dialog = new Form { Text = "Копии чеков на другом носителе", Size = new Size(620, 430), StartPosition = FormStartPosition.CenterParent };
            WindowFit.ScaleForDpi(dialog);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18), AutoScroll = true };
            dialog.Controls.Add(panel);
            // Whether protection counts as configured depends only on the config file existing at
            // ReceiptBackup.ConfigPath. Its contents are not read here.
            var configured = File.Exists(ReceiptBackup.ConfigPath(options));
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(550, 0),
                Text = (configured ? "Защита настроена. При недоступности носителя продажа не завершается." : "Защита от поломки диска не настроена.") +
                    "\n\nНужна USB-флешка или папка другого компьютера/NAS. До завершения продажи Solnevik записывает зашифрованную копию. Без носителя такую защиту включить нельзя.\n\nКлюч храните отдельно: он нужен на новом компьютере. Копии содержат документы магазина; автоматического удаления нет. При сбое между записями операция потребует сверки владельцем."
            });
            // Enabling runs in a strict order: cash desk context, folder check, key generation,
            // key save, settings, page snapshot, context recheck, Save, and only then Enable. Any
            // exception before Enable skips the remaining steps, including Enable itself.
            AddAction(panel, "Выбрать носитель и включить", async () =>
            {
                try
                {
                    // Without a page context there is no shopId or deviceId to bind the copies to,
                    // so setup stops before any dialog opens.
                    var context = await CallPage("diagnosticContext");
                    if (!context.HasValue)
                        throw new InvalidOperationException("Войдите в нужную кассу");
                    using var folder = new FolderBrowserDialog { Description = "Папка внешнего носителя или другого компьютера" };
                    if (folder.ShowDialog(dialog) != DialogResult.OK) return;
                    await Task.Run(() => ReceiptBackup.ValidateFolder(folder.SelectedPath, options));
                    // A 32-byte key from the cryptographic generator is stored as Base64 text,
                    // which is 44 ASCII characters. That fits under the 100-byte key limit
                    // enforced when a copy is opened.
                    var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
                    using var keyFile = new SaveFileDialog { Filter = "Ключ Solnevik (*.solnevik-key)|*.solnevik-key", FileName = $"solnevik-receipts-{DateTime.Now:yyyyMMdd-HHmmss}.solnevik-key", OverwritePrompt = true };
                    if (keyFile.ShowDialog(dialog) != DialogResult.OK) return;
                    // The folder chosen for the key goes through the same ValidateFolder check as
                    // the backup folder. Both checks run off the UI thread.
                    await Task.Run(() => ReceiptBackup.ValidateFolder(Path.GetDirectoryName(keyFile.FileName)!, options));
                    // The key file must not sit inside the backup folder; the trailing separator
                    // stops a sibling folder whose name merely starts with the backup folder's
                    // name from matching, so "D:\Copies2" is not treated as inside "D:\Copies".
                    if (Path.GetFullPath(keyFile.FileName).StartsWith(Path.GetFullPath(folder.SelectedPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Сохраните ключ отдельно от папки копий");
                    // The key is written to disk before Prepare, Save and Enable. By the time a
                    // copy is encrypted with this key, the key file already exists.
                    ReceiptBackup.DurableNew(keyFile.FileName, Encoding.ASCII.GetBytes(Convert.ToBase64String(key)));
                    // ShopId and DeviceId come from the context read at the start. The snapshot
                    // check below compares against these values.
                    var settings = await Task.Run(() => ReceiptBackup.Prepare(options, folder.SelectedPath,
                        context.Value.GetProperty("shopId").GetString()!, context.Value.GetProperty("deviceId").GetString()!, key));
                    // The page must return a JSON string that itself holds a JSON document. The
                    // string is parsed only to read its context, and the unparsed string is what
                    // Save receives.
                    var snapshot = await CallPage("backupSnapshot");
                    if (!snapshot.HasValue || snapshot.Value.ValueKind != JsonValueKind.String)
                        throw new IOException("Не удалось получить копию существующих операций");
                    using (var expected = JsonDocument.Parse(snapshot.Value.GetString()!))
                    {
                        var root = expected.RootElement;
                        var ctx = root.GetProperty("context");
                        // If the page switched to another shop or device between the context read
                        // and the snapshot, the snapshot belongs to a different cash desk. Setup
                        // stops before anything is saved.
                        if (ctx.GetProperty("shopId").GetString() != settings.ShopId || ctx.GetProperty("deviceId").GetString() != settings.DeviceId)
                            throw new IOException("Касса изменилась во время настройки");
                    }
                    // Save runs before Enable, so protection switches on only once the copy of
                    // existing operations has been written without an exception.
                    await Task.Run(() => ReceiptBackup.Save(options, settings, snapshot.Value.GetString()!));
                    ReceiptBackup.Enable(options, settings);
                    receiptStatusGeneration = -1;
                    MessageBox.Show(dialog, "Копия существующих операций записана и прочитана обратно. Защита включена. Ключ сохранён вне моноблока; храните его также отдельно от носителя копий.", "Solnevik");
                    dialog.Close();
                }
                catch
                {
                    // Every failure ends here, including the "log in" InvalidOperationException,
                    // and each one shows the same message. The dialog stays open so the user can
                    // try again.
                    MessageBox.Show(dialog, "Настройка не завершена. Проверьте доступ к внешнему носителю. Ключ нужно сохранить в новый файл вне моноблока и вне папки копий — на съёмный носитель или другой компьютер. Прежняя настройка сохранена.", "Solnevik");
                }
            });
            // This action does no awaiting. Each path returns a completed task, including the
            // early returns when a file dialog is cancelled.
            AddAction(panel, "Открыть зашифрованную копию", () =>
            {
                try
                {
                    using var open = new OpenFileDialog { Filter = "Копия Solnevik (*.solnevik)|*.solnevik" };
                    if (open.ShowDialog(dialog) != DialogResult.OK) return Task.CompletedTask;
                    using var openKey = new OpenFileDialog { Filter = "Ключ Solnevik (*.solnevik-key)|*.solnevik-key" };
                    if (openKey.ShowDialog(dialog) != DialogResult.OK) return Task.CompletedTask;
                    const long maxBackupBytes = 45_000_000;
                    const long maxKeyBytes = 100;
                    // Both file sizes are checked before anything is read into memory. A backup
                    // over 45,000,000 bytes or a key over 100 bytes is rejected through the catch
                    // below.
                    if (new FileInfo(open.FileName).Length > maxBackupBytes || new FileInfo(openKey.FileName).Length > maxKeyBytes)
                        throw new InvalidDataException();
                    // The key file's text is trimmed before Base64 decoding, so a trailing newline
                    // added by an editor does not break decoding.
                    var json = ReceiptBackup.Decrypt(File.ReadAllBytes(open.FileName), Convert.FromBase64String(File.ReadAllText(openKey.FileName).Trim()));
                    using (var doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        // A review copy holds the operation prepared before a sale finished; it is
                        // rewrapped into the recovery format with pending set, so the owner sees
                        // it as unconfirmed.
                        if (root.GetProperty("version").GetString() == "solnevik-receipt-review-v1")
                        {
                            if (MessageBox.Show(dialog, "Это копия, записанная до завершения продажи. Она могла остаться после отменённой попытки. Выгрузить её для проверки владельцем? Перед принятием нужно сравнить номер, товар, сумму и фактическую оплату. Повторное проведение без сверки недопустимо.", "Нужна сверка операции", MessageBoxButtons.YesNo) != DialogResult.Yes)
                                return Task.CompletedTask;
                            // The review copy is rewrapped as a recovery v2 document with a
                            // one-element operations array holding its diagnostic, plus pending =
                            // true. exportedAt is UTC in round-trip "O" format. Any other version
                            // is saved exactly as decrypted.
                            json = JsonSerializer.Serialize(new { version = "solnevik-next-recovery-v2", context = root.GetProperty("context"), exportedAt = DateTimeOffset.UtcNow.ToString("O"), operations = new[] { root.GetProperty("diagnostic") }, pending = true });
                        }
                    }
                    using var save = new SaveFileDialog { Filter = "Документы для сверки (*.json)|*.json", FileName = "solnevik-recovery-review.json" };
                    // If the save dialog is cancelled, nothing is written, but the information
                    // message below is still shown.
                    if (save.ShowDialog(dialog) == DialogResult.OK)
                        ReceiptBackup.DurableNew(save.FileName, Encoding.UTF8.GetBytes(json));
                    MessageBox.Show(dialog, "Расшифрованные документы требуют сверки владельца с сервером. Подготовленная операция могла не завершиться: не проводите её повторно без проверки. Данные кассы автоматически не изменялись.", "Solnevik");
                }
                catch
                {
                    MessageBox.Show(dialog, "Копия не открыта: проверьте файл и ключ. Исходные файлы сохранены.", "Solnevik");
                }
                return Task.CompletedTask;
            });
            AddAction(panel, "Закрыть", () =>
            {
                dialog.Close();
                return Task.CompletedTask;
            });
            // ShowDialog blocks until one of the actions or the window frame closes the form. The
            // finally block then resumes the page.
            dialog.ShowDialog(this);
        }
        finally
        {
            await CallPage("resume");
        }
    }

    /// <summary>
    /// Returns an empty string rather than null when the status label has no text.
    /// </summary>
    internal string ScaleStatusText => scaleStatus.Text ?? "";

    /// <summary>
    /// Stops the weighing session before every exchange. It then uses the injected
    /// scaleTestExchange when one is set, and otherwise ScaleWorker with the shutdown token. The
    /// inventory report is written to the page before the response is returned, so a failed page
    /// write throws instead of returning the response.
    /// </summary>
    private async Task<WorkerResponse> ExchangeScale(ScaleSettings settings, string action, ScaleCatalogue catalogue, ScalePreview[]? approved = null)
    {
        await weightSession.Stop();
        var response = scaleTestExchange == null
            ? await ScaleWorker.Run(options, settings, action, catalogue, approved, scaleShutdown.Token)
            : await scaleTestExchange(settings, action, catalogue, approved);
        await ScaleDialog.ReportInventory(WriteScalePage, catalogue, response);
        return response;
    }

    /// <summary>
    /// The tick starts PollScales only when the previous scale and weight cycles have completed and
    /// no background weight work is running. At most one scale poll runs at a time, and none
    /// overlaps a weighing cycle.
    /// </summary>
    private void InitializeScales()
    {
        scaleBar.Items.Add(scaleStatus);
        Controls.Add(scaleBar);
        scaleBar.BringToFront();
        scaleStatus.Click += async (_, _) => await OpenScaleQueue();
        scaleTimer.Tick += (_, _) =>
        {
            if (scaleCycle.IsCompleted && weightCycle.IsCompleted && !weightWork.Busy && !menuOpen && !closing && !scaleShutdown.IsCancellationRequested)
                scaleCycle = PollScales();
        };
        scaleTimer.Start();
    }

    /// <summary>
    /// The page must answer with an object that has an "ok" property. A missing or malformed reply
    /// is treated as a cash desk that is closed or out of date. With ok false, the page's "message"
    /// becomes the exception text.
    /// </summary>
    private async Task WriteScalePage(string method, object? input)
    {
        var response = await CallPage(method, input);
        if (!response.HasValue || response.Value.ValueKind != JsonValueKind.Object || !response.Value.TryGetProperty("ok", out var ok))
            throw new InvalidDataException("Откройте кассу и обновите Solnevik");
        if (!ok.GetBoolean()) throw new InvalidDataException(response.Value.GetProperty("message").GetString());
    }

    /// <summary>
    /// Runs one scale tick. It checks that auto sync is configured, that the device is bound and
    /// that the cash desk is ready, then builds the queue if needed, advances it, logs failure
    /// changes and reports delivery to the page.
    /// </summary>
    private async Task PollScales()
    {
        try
        {
            var settings = ScaleWorker.Settings(options);
            // Auto sync needs every flag set, and the accepted new label must be one of
            // ScaleExchange.Labels. Otherwise the bar is hidden and the queue and cached settings
            // are dropped, so a later valid configuration builds a fresh queue.
            if (settings == null || !settings.AutoSync || !settings.LabelChecked || !settings.NewLabelChecked || !Array.Exists(ScaleExchange.Labels, value => value == settings.AcceptedNewLabelId))
            {
                scaleBar.Visible = false;
                scaleQueue = null;
                autoSettings = null;
                await ReportScaleDeliveryAsync(false);
                return;
            }
            scaleBar.Visible = true;
            // The bar stays visible with an instruction, but no queue work runs until the hardware
            // address passes WeightReconnect.ValidIdentity.
            if (!WeightReconnect.ValidIdentity(settings.HardwareAddress))
            {
                scaleStatus.Text = "Автоотправка приостановлена: прочитайте весы и подтвердите этикетку, чтобы закрепить устройство за этой кассой.";
                return;
            }
            if (!initialized || notice.Visible)
            {
                scaleStatus.Text = "Весы: ожидаем вход в кассу";
                return;
            }
            var generation = pageGeneration;
            // ScaleSettings supports "with", so "!=" compares settings by value. Any changed
            // field, a missing queue or a page reload (a different pageGeneration) rebuilds the
            // queue.
            if (settings != autoSettings || scaleQueue == null || queueGeneration != generation)
            {
                autoSettings = settings;
                queueGeneration = generation;
                // The copy used for exchanges sends to the accepted new label. The stored settings
                // are not changed.
                var connection = settings with { LabelId = settings.AcceptedNewLabelId };
                scaleQueue = new ScaleAutoQueue(Path.Combine(options.DataDirectory, "Rongta", "Queue"),
                    connection.QueueTarget(), settings.ShopId,
                    settings.AcceptedNewLabelId,
                    async () =>
                    {
                        var read = await ScaleDialog.ReadPage(this, false);
                        // Before any preview or apply, the catalogue must still come from the
                        // device and prefix auto sync was set up for.
                        if (read.DeviceId != settings.AutoDeviceId || read.Prefix != settings.AutoPrefix)
                            throw new InvalidDataException("Касса или профиль весов изменились. Проверьте настройку автоотправки");
                        return read;
                    },
                    async read =>
                    {
                        var response = await ExchangeScale(connection, "preview", read);
                        if (!response.Ok || response.Preview == null)
                            throw new InvalidDataException(response.Message);
                        return response.Preview;
                    },
                    async (read, selected) =>
                    {
                        var response = await ExchangeScale(connection, "apply", read, selected);
                        return response.Result ?? throw new InvalidDataException(response.Message);
                    },
                    WriteScalePage,
                    () => initialized && !notice.Visible && !closing && !menuOpen && !scaleShutdown.IsCancellationRequested && pageGeneration == generation &&
                        ScaleWorker.Settings(options) == settings,
                    null,
                    connection.HardwareAddress);
            }
            await scaleQueue.Tick();
            // Logs only when the failure code changes. Repeated ticks with the same failure log
            // once, and a return to null is not logged.
            if (scaleQueue.FailureCode != loggedScaleFailure)
            {
                loggedScaleFailure = scaleQueue.FailureCode;
                if (loggedScaleFailure != null)
                    ScaleDiagnosticLog.Record(options.DataDirectory, "scale-queue", loggedScaleFailure);
            }
            scaleStatus.Text = "Весы: " + scaleQueue.Message;
            await ReportScaleDeliveryAsync(true);
        }
        catch (Exception error)
        {
            // The paused status text also marks a failure that has already been logged.
            // Back-to-back failures are logged once, until a successful poll sets different text.
            if (scaleStatus.Text != "Весы: автоотправка приостановлена. Нажмите, чтобы открыть очередь весов")
                ScaleDiagnosticLog.Record(options.DataDirectory, "scale-queue", ScaleDiagnosticLog.Code(error));
            scaleBar.Visible = true;
            scaleStatus.Text = "Весы: автоотправка приостановлена. Нажмите, чтобы открыть очередь весов";
        }
    }

    /// <summary>
    /// The menuOpen flag blocks re-entry and stops both timers from starting new cycles. Background
    /// weight work is cancelled, and every in-flight cycle is awaited before the catalogue is read,
    /// so the dialog never runs alongside a poll.
    /// </summary>
    private async Task OpenScaleQueue()
    {
        if (menuOpen) return;
        menuOpen = true;
        weightWork.CancelBackground();
        try
        {
            await scaleCycle;
            await weightCycle;
            await weightWork.Background;
            await weightSession.Stop();
            var catalogue = await ScaleDialog.ReadPage(this, false);
            // When auto sync is off, autoSettings is null and any cash desk may open the queue.
            if (autoSettings != null && (catalogue.ShopId != autoSettings.ShopId || catalogue.DeviceId != autoSettings.AutoDeviceId))
                throw new InvalidDataException("Откройте кассу, для которой настроены весы");
            using var dialog = new Form { Text = "Solnevik · очередь весов", StartPosition = FormStartPosition.CenterParent };
            WindowFit.Apply(dialog, new Size(1050, 650), new Size(640, 400));
            var summary = new Label { Dock = DockStyle.Top, Height = 74, Padding = new Padding(12),
                Text = (scaleQueue?.Message ?? "Автоотправка выключена") + "\nОтправка работает, пока открыта эта касса Solnevik. Цена указана за кг. Для одних весов включайте её только на одной кассе." };
            var rows = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, AccessibleName = "Очередь отправки на весы" };
            rows.Columns.Add("Товар", 240);
            rows.Columns.Add("Цена, ₸/кг", 100);
            rows.Columns.Add("Статус", 140);
            rows.Columns.Add("Подробности", 510);
            foreach (var entry in scaleQueue?.State?.Entries ?? Array.Empty<ScaleQueueEntry>())
            {
                var row = new ListViewItem(entry.Item.Name);
                // The price is shown divided by 100 with two decimals. For example, a stored 12345
                // shows as "123.45".
                row.SubItems.Add((entry.Item.Price / 100m).ToString("0.00"));
                // Any state other than "synced", "error" or "sending" shows as queued.
                row.SubItems.Add(entry.State == "synced" ? "На весах" : entry.State == "error" ? "Нужна проверка" : entry.State == "sending" ? "Отправляется" : "В очереди");
                row.SubItems.Add(entry.Message + (entry.VerifiedAt is { } verified ? " · проверено " + verified.ToLocalTime().ToString("g") : ""));
                rows.Items.Add(row);
            }
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72 };
            // Retry closes the dialog rather than refreshing the list. Reopening it shows the
            // queue's new state.
            AddAction(buttons, "Повторить проверку", () =>
            {
                scaleQueue?.Retry();
                dialog.Close();
                return Task.CompletedTask;
            });
            AddAction(buttons, "Настройки весов", () =>
            {
                using var settings = new ScaleDialog(this, options);
                settings.ShowDialog(dialog);
                return Task.CompletedTask;
            });
            // The review confirmation is offered only while the queue reports that a review is
            // required. It takes effect only on a Yes answer.
            if (scaleQueue?.State?.RequiresReview == true)
            {
                AddAction(buttons, "Каталог проверен — продолжить", () =>
                {
                    if (MessageBox.Show(dialog, "Проверьте каталог весов и резервную копию в Rongta\\Backups: названия, цены, тару и остальные поля. Несоответствия устранены?", "Возобновить автоотправку", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        scaleQueue.ConfirmReview();
                        dialog.Close();
                    }
                    return Task.CompletedTask;
                });
            }
            // Add order matters for docking: the Fill list goes in first, so the bottom buttons
            // and top summary claim their edges and the list fills the space left between them.
            dialog.Controls.Add(rows);
            dialog.Controls.Add(summary);
            dialog.Controls.Add(buttons);
            dialog.ShowDialog(this);
        }
        catch (Exception error)
        {
            // InvalidDataException messages are meant for the user and are shown as they are. Any
            // other error shows a generic message.
            MessageBox.Show(this, error is InvalidDataException ? error.Message : "Не удалось открыть очередь весов. Данные сохранены.", "Solnevik");
        }
        finally
        {
            menuOpen = false;
        }
    }

    /// <summary>
    /// The scope includes the current pageGeneration, so a scope built before a page reload no
    /// longer matches.
    /// </summary>
    private string WeightScope(string shop, string device, string capture, WeightConnection connection) =>
        ScaleWeightClient.Scope(shop, device, capture, pageGeneration, connection);

    /// <summary>
    /// Keeps the weighing session only while the page's weight context has a string captureId, a
    /// shopId and a deviceId, a saved connection exists for that shop and device, and the session
    /// matches the resulting scope. Every other case stops it.
    /// </summary>
    private async Task KeepWeightSession(CancellationToken token)
    {
        if (!weightSession.Active)
        {
            await weightSession.Stop();
            return;
        }
        var response = await CallPage("weightContext", token: token);
        if (response.HasValue && response.Value.ValueKind == JsonValueKind.Object &&
            response.Value.TryGetProperty("captureId", out var captureProperty) && captureProperty.ValueKind == JsonValueKind.String &&
            response.Value.TryGetProperty("shopId", out var shopProperty) && response.Value.TryGetProperty("deviceId", out var deviceProperty))
        {
            var shop = shopProperty.GetString();
            var device = deviceProperty.GetString();
            var connection = WeightConnection.ReadFor(options.DataDirectory, shop, device);
            if (connection != null &&
                weightSession.Matches(WeightScope(shop!, device!, captureProperty.GetString()!, connection)))
                return;
        }
        await weightSession.Stop();
    }

    /// <summary>
    /// Returns false without asking the page if the page has reloaded or a menu, close, update or
    /// notice is active. Otherwise it returns true only if the page's current request still has the
    /// same id and captureId.
    /// </summary>
    private async Task<bool> CurrentWeightRequest(string id, string capture, int generation, CancellationToken token)
    {
        if (pageGeneration != generation || menuOpen || closing || updating || notice.Visible) return false;
        var response = await CallPage("weightRequest", token: token);
        return response.HasValue && response.Value.ValueKind == JsonValueKind.Object &&
            response.Value.TryGetProperty("id", out var currentId) && currentId.GetString() == id &&
            response.Value.TryGetProperty("captureId", out var currentCapture) && currentCapture.GetString() == capture;
    }

    private void InitializeWeighing()
    {
        // Unlike the scale timer, this tick also requires the cash desk to be initialized with no
        // notice shown. It does not wait for the scale cycle.
        weightTimer.Tick += (_, _) =>
        {
            if (weightCycle.IsCompleted && initialized && !notice.Visible && !menuOpen && !closing && !scaleShutdown.IsCancellationRequested)
                weightCycle = PollWeight();
        };
        weightTimer.Start();
    }

    /// <summary>
    /// Convenience overload that cannot be cancelled.
    /// </summary>
    internal Task<(string ShopId, string DeviceId)> WeightContext() => WeightContext(CancellationToken.None);

    /// <summary>
    /// Requires "ok" to be true. Any other reply throws InvalidDataException asking the user to log
    /// in, and that message is fit to show directly.
    /// </summary>
    internal async Task<(string ShopId, string DeviceId)> WeightContext(CancellationToken token)
    {
        var response = await CallPage("weightContext", token: token);
        if (!response.HasValue || response.Value.ValueKind != JsonValueKind.Object ||
            !response.Value.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            throw new InvalidDataException("Войдите в кассу и обновите Solnevik.");
        return (response.Value.GetProperty("shopId").GetString()!, response.Value.GetProperty("deviceId").GetString()!);
    }
}
