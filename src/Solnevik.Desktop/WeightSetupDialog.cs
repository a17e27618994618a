/*
 * Drives a setup window that links a network scale to the current shop and device: it finds scale
 * addresses, reads the weight through a worker, and walks the user through comparisons with the
 * scale display before saving a WeightConnection record. Every button action runs through Guard,
 * which allows one action at a time, gives it a 60-second token in `operation`, reports failures
 * in the status label and closes the window once a save or disable finishes. The Shown handler
 * must finish loading `owner` before anything else runs, because Guard ignores clicks until
 * `initialized` is set. Each read re-checks that the shop, device and scale identity still match
 * the ones captured at the start, and any edit of the address or driver folder discards progress.
 */
namespace Solnevik.Desktop;

using System.IO;
using Solnevik.Scale;

internal sealed class WeightSetupDialog : Form
{
    private readonly AppOptions options;
    /// <summary>
    /// Returns the current shop and device. It is read once at Shown into `owner` and called again
    /// before and after steps to detect a switch.
    /// </summary>
    private readonly Func<Task<(string ShopId, string DeviceId)>> context;
    private readonly WeightSetupProgress progress = new();
    /// <summary>
    /// The three delegates can be passed in by the caller; when they are not, the constructor wires
    /// them to ScaleWorker and ScaleNetworkDiscovery.
    /// </summary>
    private readonly Func<ScaleSettings, Task<WorkerResponse>> exchange;
    private readonly Func<CancellationToken, Task<string[]>> discover;
    private readonly Func<string, CancellationToken, Task<string>> identity;
    private readonly TextBox address = new() { Width = 210, AccessibleName = "IP-адрес весов для взвешивания" };
    private readonly TextBox folder = new() { Width = 520, AccessibleName = "Папка драйвера Rongta" };
    private readonly TextBox expected = new() { Width = 150, AccessibleName = "Вес на дисплее, кг" };
    private readonly ComboBox found = new() { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Найденные весы", Visible = false };
    private readonly Label instruction = new() { AutoSize = true, MaximumSize = new Size(640, 0) };
    private readonly Label reading = new() { AutoSize = true, AccessibleName = "Полученный вес", Text = "Вес ещё не прочитан" };
    private readonly Label status = new() { AutoSize = true, MaximumSize = new Size(640, 0), AccessibleName = "Результат подключения" };
    private readonly Button find = MainWindow.CreateActionButton("Найти весы");
    private readonly Button connect = MainWindow.CreateActionButton("Проверить связь");
    private readonly Button test = MainWindow.CreateActionButton("Сравнить с дисплеем");
    private readonly Button save = MainWindow.CreateActionButton("Сохранить подключение");
    private readonly Button stop = MainWindow.CreateActionButton("Остановить");
    private readonly Button disable = MainWindow.CreateActionButton("Отключить взвешивание на кассе");
    private readonly CheckBox advanced = new() { AutoSize = true, Text = "Расширенные настройки" };
    /// <summary>
    /// Token source of the action Guard is running, and null otherwise; the stop button and
    /// FormClosing cancel through it.
    /// </summary>
    private CancellationTokenSource? operation;
    private (string ShopId, string DeviceId) owner;
    /// <summary>
    /// Record read at Shown; SaveSettings may keep it unchanged so an earlier acceptance for the
    /// same device survives.
    /// </summary>
    private WeightConnection? saved;
    /// <summary>
    /// Identity string captured by the first CheckIdentity of a session; later checks must return
    /// the same value or progress is discarded.
    /// </summary>
    private string? sessionIdentity;
    /// <summary>
    /// Set only when the Shown handler loads without an error from `context`; until then every
    /// control stays disabled and Guard does nothing.
    /// </summary>
    private bool initialized;
    private bool busy;
    /// <summary>
    /// Set by a finished save or disable, or by a close attempt during an action; Guard's finally
    /// then calls Close.
    /// </summary>
    private bool closeRequested;

    internal WeightSetupDialog(AppOptions options, Func<Task<(string ShopId, string DeviceId)>> context,
        Func<ScaleSettings, Task<WorkerResponse>>? exchange = null,
        Func<CancellationToken, Task<string[]>>? discover = null,
        Func<string, CancellationToken, Task<string>>? identity = null)
    {
        this.options = options;
        this.context = context;
        // The default delegates read `operation`, so they only work while Guard has set it.
        this.exchange = exchange ?? (settings => ScaleWorker.Run(options, settings, "weight", null, null, operation!.Token));
        this.discover = discover ?? (token => ScaleNetworkDiscovery.Find(options, token: token));
        this.identity = identity ?? ((ip, token) => ScaleNetworkDiscovery.Identity(options, ip, token));
        Text = "Solnevik · подключить весы";
        WindowFit.Apply(this, new Size(740, 720), new Size(740, 650));
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 11F);
        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
        Controls.Add(root);
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new(640, 0),
            Text = "Rongta RLS1100 · чтение веса\n" +
                   "Подключите весы и кассу к одному роутеру. Сверьте модель на шильдике весов. " +
                   "Поиск не подтверждает модель и поддержку чтения веса.",
        });
        var actions = new FlowLayoutPanel { AutoSize = true };
        actions.Controls.Add(find);
        actions.Controls.Add(found);
        root.Controls.Add(actions);
        root.Controls.Add(advanced);
        var settings = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
        settings.Controls.Add(new Label { AutoSize = true, Text = "IP-адрес весов (ручное подключение)" });
        settings.Controls.Add(address);
        settings.Controls.Add(new Label { AutoSize = true, Text = "Драйвер: пустое поле — встроенный; иначе локальная папка RLS" });
        settings.Controls.Add(folder);
        root.Controls.Add(settings);
        // The manual address and driver fields stay hidden until the box is ticked.
        advanced.CheckedChanged += (_, _) => settings.Visible = advanced.Checked;
        root.Controls.Add(connect);
        root.Controls.Add(instruction);
        root.Controls.Add(reading);
        root.Controls.Add(new Label { AutoSize = true, Text = "Показание дисплея весов, кг" });
        root.Controls.Add(expected);
        root.Controls.Add(test);
        root.Controls.Add(status);
        var lower = new FlowLayoutPanel { AutoSize = true };
        lower.Controls.Add(save);
        lower.Controls.Add(stop);
        root.Controls.Add(lower);
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new(640, 0),
            Text = "Подключение можно сохранить сейчас и закончить проверку позже. Для веса в чеке нужны ноль, два разных груза и тара. Загрузка товаров и этикетки проверяются отдельно в «Оборудовании».",
        });
        root.Controls.Add(disable);
        // The address goes in as a lambda so the report uses the text at the moment it is
        // produced.
        root.Controls.Add(ScaleConnectionReport.Button(this, options, () => address.Text.Trim()));
        // Any edit discards comparisons, so results obtained against one scale or driver cannot be
        // saved for another.
        address.TextChanged += (_, _) => Reset();
        folder.TextChanged += (_, _) => Reset();
        found.SelectedIndexChanged += (_, _) =>
        {
            // Writing the address fires its TextChanged handler, so choosing from the list also
            // resets progress.
            if (found.SelectedItem is string selected) address.Text = selected;
        };
        // Save and disable pass false so progress.BeginReading is not called before them.
        find.Click += async (_, _) => await Guard(Find);
        connect.Click += async (_, _) => await Guard(CheckConnection);
        test.Click += async (_, _) => await Guard(Compare);
        save.Click += async (_, _) => await Guard(SaveSettings, false);
        disable.Click += async (_, _) => await Guard(DisableWeigh, false);
        // Not routed through Guard so it stays usable while an action is running; with no action
        // running, nothing is cancelled.
        stop.Click += (_, _) => operation?.Cancel();
        Shown += async (_, _) =>
        {
            try
            {
                // If this throws, the outer catch leaves `initialized` false and the window stays
                // inert.
                owner = await context();
                // The window may have been closed while the context was loading.
                if (IsDisposed) return;
                string? error = null;
                // A failed read does not stop loading; it only records a message, and the window
                // falls back to the other address sources.
                try { saved = WeightConnection.ReadFor(options.DataDirectory, owner.ShopId, owner.DeviceId); }
                catch { error = "Сохранённое подключение не удалось прочитать. Найдите весы и сохраните настройку заново; остальные данные не изменены."; }
                ScaleSettings? sync = null;
                try { sync = ScaleWorker.Settings(options); }
                catch { error ??= "Настройки отправки товаров недоступны. Найдите весы для чтения веса; каталог и очередь сохранены."; }
                // Priority: a saved connection for this exact shop and device, then product-sync
                // settings for the same shop whose AutoDeviceId is empty or this device, then a
                // prompt to search.
                if (saved?.ShopId == owner.ShopId && saved.DeviceId == owner.DeviceId)
                {
                    // Setting the address fires Reset, which writes its own status text, so the
                    // status is set only after these fields.
                    address.Text = saved.Address;
                    // The built-in driver is shown as an empty folder field; the Driver property
                    // maps it back.
                    folder.Text = saved.DriverDirectory == RongtaBundle.Bundled ? "" : saved.DriverDirectory;
                    status.Text = saved.CanWeigh
                        ? "Подключение сохранено. Здесь можно выполнить полную проверку нуля, двух грузов и тары."
                        : "Подключение сохранено. Для включения веса в чеке подтвердите показание через «Оборудование» или пройдите полную проверку здесь.";
                }
                else if (sync?.ShopId == owner.ShopId &&
                    (sync.AutoDeviceId == "" || sync.AutoDeviceId == owner.DeviceId))
                {
                    address.Text = sync.Address;
                    folder.Text = sync.DriverDirectory == RongtaBundle.Bundled ? "" : sync.DriverDirectory;
                    status.Text = "Используем адрес из настройки товаров. Чтение веса нужно проверить отдельно.";
                }
                else status.Text = "Нажмите «Найти весы». Если поиск не поможет, адрес можно указать в расширенных настройках.";
                // A load error replaces whichever status was chosen above.
                if (error is not null) status.Text = error;
                initialized = true;
                UpdateState();
            }
            catch
            {
                status.Text = "Войдите в нужный магазин и кассу, затем откройте подключение снова.";
                UpdateState();
            }
        };
        // While an action runs, closing is refused, the action is cancelled and the close is
        // requested again from Guard's finally, after `busy` has been cleared.
        FormClosing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true;
            closeRequested = true;
            operation?.Cancel();
            status.Text = "Завершаем проверку…";
        };
        // Runs before Shown, while `initialized` is false, so every control starts disabled.
        UpdateState();
    }

    /// <summary>
    /// An empty or blank folder means the built-in driver; any other text is used trimmed.
    /// </summary>
    private string Driver => string.IsNullOrWhiteSpace(folder.Text) ? RongtaBundle.Bundled : folder.Text.Trim();

    private void Reset()
    {
        progress.Reset();
        sessionIdentity = null;
        expected.Clear();
        status.Text = "Подключение изменено. Проверьте связь и показания заново.";
        UpdateState();
    }

    /// <summary>
    /// The tuple comparison checks both shop and device, so switching either discards progress. It
    /// also turns a requested cancellation into an exception at each checkpoint.
    /// </summary>
    private async Task CheckContext()
    {
        var now = await context();
        if (now != owner) { progress.Reset(); throw new InvalidDataException("Касса изменилась. Закройте это окно и откройте подключение в нужной кассе."); }
        operation?.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Result is in thousandths of a kilogram, the unit Compare and UpdateState scale by 1000.
    /// </summary>
    private async Task<int> ReadWeight()
    {
        await CheckContext();
        // The address is checked before any network call; an address that LocalAddress rejects
        // fails here with no exchange.
        if (!ScaleExchange.LocalAddress(address.Text.Trim()))
            throw new InvalidDataException("Найдите весы или укажите их локальный IP-адрес в расширенных настройках. Адрес роутера не подходит.");
        // Identity is checked both before and after the exchange, and so is the context. A weight
        // is returned only if the same owner and the same device were present on both sides of the
        // read.
        await CheckIdentity();
        status.Text = "Читаем вес… Не трогайте платформу.";
        var result = await exchange(new(owner.ShopId, address.Text.Trim(), Driver, false, false, 0, 0,
            false, "", "", sessionIdentity, null));
        // Checked again after the exchange because the delegate may return normally despite a
        // cancel.
        operation?.Token.ThrowIfCancellationRequested();
        await CheckContext();
        await CheckIdentity();
        return ScaleWorker.RequireWeight(result);
    }

    /// <summary>
    /// The first valid identity becomes the session baseline. If a later one differs, progress and
    /// the baseline are cleared, so the user must restart from the connection check.
    /// </summary>
    private async Task CheckIdentity()
    {
        var current = await identity(address.Text.Trim(), operation!.Token);
        operation.Token.ThrowIfCancellationRequested();
        if (!WeightReconnect.ValidIdentity(current))
            throw new InvalidDataException("Весы по этому IP не ответили на проверку устройства. Сверьте питание, адрес и маску; сохраните отчёт подключения.");
        if (sessionIdentity is not null && sessionIdentity != current)
        {
            progress.Reset();
            sessionIdentity = null;
            throw new InvalidDataException("Устройство изменилось во время проверки. Начните с «Проверить связь» и заново сравните показания нужных весов.");
        }
        sessionIdentity = current;
    }

    private async Task CheckConnection()
    {
        // Clearing the identity first makes this read's device the new baseline for the following
        // comparisons.
        progress.Reset();
        sessionIdentity = null;
        var result = await ReadWeight();
        progress.Connected(result);
        status.Text = "Связь проверена: вес получен. Теперь сравните показания с дисплеем весов.";
    }

    private async Task Compare()
    {
        // The comma becomes a dot and parsing uses invariant culture with only a decimal point
        // allowed. Values must lie in 0–30 kg with at most three decimals. For example "0,750"
        // gives 0.750, and 0.750 × 1000 = 750 equals its truncation, so it passes; 0.7505 × 1000 =
        // 750.5 does not. Validation happens before any scale exchange.
        if (!decimal.TryParse(expected.Text.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var kg) ||
            kg < 0 || kg > 30 || kg * 1000 != decimal.Truncate(kg * 1000))
            throw new InvalidDataException("Введите показание дисплея в кг, например 0,750. Не более трёх цифр после запятой.");
        var weight = await ReadWeight();
        // The cast is exact because the check above proved kg × 1000 is whole; "0,750" compares
        // against 750.
        progress.Compare(weight, (int)(kg * 1000));
        // Reached only when the read and progress.Compare return without throwing, so a failed
        // entry stays in the field.
        expected.Clear();
        status.Text = progress.Accepted
            ? "Все сравнения пройдены. Сохраните подключение, чтобы получать вес в чек."
            : "Показания совпали. Перейдите к следующему шагу.";
    }

    private async Task SaveSettings()
    {
        // The identity is checked again so the record is saved for the device now answering at the
        // address, under the session identity.
        if (!progress.CanSave) throw new InvalidDataException("Сначала проверьте связь с весами.");
        await CheckContext();
        await CheckIdentity();
        var target = new WeightConnection(owner.ShopId, owner.DeviceId, address.Text.Trim(),
            Driver, 0, null, sessionIdentity);
        // New comparisons in this window supersede even a previous valid acceptance.
        if (progress.Accepted) target = target with { VerifiedVersion = 1, VerifiedAt = DateTime.UtcNow.ToString("O") };
        else if (saved?.SameAcceptedDevice(target) == true) target = saved;
        // A second context check right before writing catches a shop or device switch made during
        // the identity query.
        await CheckContext();
        WeightConnection.Save(options.DataDirectory, target);
        ScaleDiagnosticLog.Record(options.DataDirectory, "advanced-setup", "saved", target.Address,
            $"Acceptance={target.VerifiedVersion}");
        // Reached only after a successful write; on an exception Guard leaves the window open with
        // the error.
        closeRequested = true;
    }

    /// <summary>
    /// Re-reads the file instead of using `saved`. It clears only the acceptance fields and keeps
    /// the address and driver. If no record exists for this owner, nothing is written but the
    /// window still closes.
    /// </summary>
    private async Task DisableWeigh()
    {
        await CheckContext();
        var current = WeightConnection.ReadFor(options.DataDirectory, owner.ShopId, owner.DeviceId);
        if (current?.ShopId == owner.ShopId && current.DeviceId == owner.DeviceId)
            WeightConnection.Save(options.DataDirectory, current with { VerifiedVersion = 0, VerifiedAt = null });
        closeRequested = true;
    }

    private async Task Find()
    {
        progress.Reset();
        found.Items.Clear();
        found.Visible = false;
        // Clearing the address fires Reset, so nothing survives from a previous scale.
        address.Clear();
        status.Text = "Ищем весы в сети кассы. Товары на весах не изменяются…";
        var addresses = await discover(operation!.Token);
        operation.Token.ThrowIfCancellationRequested();
        await CheckContext();
        addresses = addresses.Where(ScaleExchange.LocalAddress).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToArray();
        found.Items.AddRange(addresses);
        found.Visible = addresses.Length > 0;
        // A single result is selected at once, which copies it into the address field through the
        // selection handler.
        if (addresses.Length == 1) found.SelectedIndex = 0;
        status.Text = addresses.Length switch
        {
            0 => "Весы не найдены. Проверьте питание, кабель и общий роутер, затем повторите поиск. Либо укажите адрес в расширенных настройках.",
            1 => "Найден ответ весов. Нажмите «Проверить связь»: получение веса проверяется отдельно.",
            _ => "Найдено несколько весов. Сверьте адрес на нужных весах и выберите его в списке. Затем нажмите «Проверить связь».",
        };
    }

    /// <summary>
    /// A click during another action or before loading is dropped silently. The 60-second timeout,
    /// the stop button and closing all end the action as an OperationCanceledException.
    /// </summary>
    private async Task Guard(Func<Task> action, bool readingOperation = true)
    {
        if (busy || !initialized) return;
        busy = true;
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        operation = cancel;
        if (readingOperation) progress.BeginReading();
        UpdateState();
        try { await action(); }
        catch (OperationCanceledException)
        {
            progress.BeginReading();
            status.Text = "Проверка остановлена. Проверьте питание и кабель, затем повторите поиск или чтение.";
        }
        catch (Exception error)
        {
            progress.BeginReading();
            // Other failures get a message from ScaleDiagnosticLog with a general fallback text.
            // The same text is logged together with the error code and address.
            status.Text = ScaleDiagnosticLog.Message(error,
                "Не удалось завершить проверку или сохранить настройку. Сохраните отчёт подключения; при ошибке сохранения проверьте свободное место на кассе.");
            ScaleDiagnosticLog.Record(options.DataDirectory, "advanced-setup",
                ScaleDiagnosticLog.Code(error), address.Text.Trim(), status.Text);
        }
        finally
        {
            // Cleared before the token source is disposed at method exit, so a late stop click
            // finds no operation.
            operation = null;
            busy = false;
            UpdateState();
            // `busy` is already false here, so FormClosing lets this close through.
            if (closeRequested) Close();
        }
    }

    /// <summary>
    /// Every control needs a loaded, idle window. Connecting also needs an address that
    /// LocalAddress accepts, comparing needs a step between the connection check and completion,
    /// and saving needs progress.CanSave.
    /// </summary>
    private void UpdateState()
    {
        found.Enabled = advanced.Enabled = initialized && !busy;
        folder.Enabled = address.Enabled = find.Enabled = initialized && !busy;
        connect.Enabled = initialized && !busy && ScaleExchange.LocalAddress(address.Text.Trim());
        test.Enabled = expected.Enabled = initialized && !busy &&
            progress.Step is not (WeightSetupStep.Connection or WeightSetupStep.Ready);
        save.Enabled = initialized && !busy && progress.CanSave;
        disable.Enabled = initialized && !busy;
        stop.Visible = busy;
        // For example, 750 is shown as 0.750 kg with the current culture's decimal separator.
        reading.Text = progress.LastWeight is { } value ? $"Последнее показание: {value / 1000m:0.000} кг" : "Нет актуального показания";
        instruction.Text = progress.Step switch
        {
            WeightSetupStep.Connection => "1. Найдите весы и проверьте связь. Поддержка чтения веса зависит от прошивки RLS1100.",
            WeightSetupStep.Zero => "2. Уберите всё с платформы. При необходимости обнулите весы их кнопкой. Введите 0,000 и сравните с дисплеем.",
            WeightSetupStep.FirstLoad => "3. Положите товар от 0,100 кг. Дождитесь остановки показания, введите вес с дисплея и сравните.",
            WeightSetupStep.SecondLoad => "4. Измените количество товара, чтобы вес отличался. Введите новое показание и сравните.",
            WeightSetupStep.Tare => "5. Уберите товар, поставьте упаковку и нажмите «Тара» на весах. Положите товар от 0,100 кг; введите вес товара без упаковки и сравните.",
            _ => "6. Ноль, два разных груза и вес без упаковки проверены. Сохраните подключение.",
        };
    }
}
