/*
 * Provides the desktop side of scale work: a dialog that collects a printed label's barcode,
 * weight and price and passes them to a supplied verify callback; a network search for scales that
 * tallies and logs how each probe ended; a client that keeps one long-lived worker process for
 * repeated weight reads; and helpers that load, merge and save connection settings and run
 * one-shot worker exchanges. Both the weight client and ScaleWorker.Run talk to the same worker
 * executable over redirected standard input and output, sending JSON and reading JSON back.
 * Progress and failures are written through ScaleDiagnosticLog under the data directory. Saved
 * settings live in a shared file plus per shop-and-device catalogue files, and a stored
 * ScaleDeviceConnection record, when present, overrides the address fields.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Solnevik.Scale;

namespace Solnevik.Desktop;

/// <summary>
/// Dialog for checking a first printed label. The verify callback does the actual check and reports
/// failure by throwing; on success the dialog sets DialogResult.OK and closes itself.
/// </summary>
internal sealed class ScaleLabelDialog : Form
{
    /// <summary>
    /// The text is trimmed before it is sent. Pressing Enter here moves focus to Weight.
    /// </summary>
    internal readonly TextBox Barcode = new()
    {
        Width = 340,
        AccessibleName = "Штрихкод первой этикетки"
    };

    /// <summary>
    /// Kilograms with three decimals, sent as whole thousandths: 1.235 becomes WeightMilli 1235.
    /// The minimum of .001 keeps zero from being entered.
    /// </summary>
    internal readonly NumericUpDown Weight = new()
    {
        Width = 160,
        DecimalPlaces = 3,
        Increment = .001M,
        Minimum = .001M,
        Maximum = 99.999M,
        AccessibleName = "Вес на этикетке, кг"
    };

    /// <summary>
    /// Price per kilogram with two decimals, sent as hundredths: 1299.50 becomes LabelPrice 129950.
    /// </summary>
    internal readonly NumericUpDown Price = new()
    {
        Width = 160,
        DecimalPlaces = 2,
        Minimum = .01M,
        Maximum = 99_999.99M,
        AccessibleName = "Цена на этикетке за кг"
    };

    /// <summary>
    /// Must be ticked, or the check stops before verify is called.
    /// </summary>
    internal readonly CheckBox NameMatches = new()
    {
        AutoSize = true,
        Text = "Название на этикетке совпадает"
    };

    /// <summary>
    /// catalogue and item supply the identifiers copied into the verify payload; verify receives an
    /// anonymous object.
    /// </summary>
    internal ScaleLabelDialog(ScaleCatalogue catalogue, ScalePreview item, Func<object, Task> verify)
    {
        Text = "Solnevik · 3. Проверьте первую этикетку";
        ClientSize = new(650, 485);
        MinimumSize = new(680, 520);
        StartPosition = FormStartPosition.CenterParent;
        Font = new("Segoe UI", 11);
        WindowFit.ScaleForDpi(this);
        // Single top-down column without wrapping, so the controls stack in order and the panel
        // scrolls when the window is too small.
        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new(18),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };
        // LfCode is padded to four digits, so 12 shows as 0012.
        layout.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new(590, 0),
            Text =
                $"На весах вызовите PLU {item.Item.LfCode:D4}: {item.Item.Name}.\n" +
                "Положите товар, напечатайте свежую этикетку и отсканируйте её здесь.\n" +
                "Введите вес и цену за кг с бумаги. Продажа не создаётся."
        });
        layout.Controls.Add(new Label { AutoSize = true, Text = "Штрихкод этикетки" });
        layout.Controls.Add(Barcode);
        layout.Controls.Add(new Label { AutoSize = true, Text = "Вес на этикетке, кг" });
        layout.Controls.Add(Weight);
        layout.Controls.Add(new Label { AutoSize = true, Text = "Цена на этикетке, ₸/кг" });
        layout.Controls.Add(Price);
        layout.Controls.Add(NameMatches);
        // Shows the failure text; a maximum width of 590 with height 0 lets long messages wrap
        // downward.
        var result = new Label { AutoSize = true, MaximumSize = new(590, 0) };
        layout.Controls.Add(result);
        var check = MainWindow.CreateActionButton("Проверить этикетку");
        layout.Controls.Add(check);
        var cancel = MainWindow.CreateActionButton("Позже");
        cancel.Click += (_, _) => Close();
        layout.Controls.Add(cancel);
        Controls.Add(layout);
        // Shared by the click handler and FormClosing: it blocks a second check and any close
        // while verify is awaited.
        bool busy = false;
        // Every exception is caught inside this async handler, so none escapes the event.
        check.Click += async (_, _) =>
        {
            if (busy) return;
            busy = true;
            check.Enabled = false;
            cancel.Enabled = false;
            bool passed = false;
            try
            {
                // Thrown as InvalidDataException so its message is shown unchanged by the same
                // catch path as verify's own validation errors.
                if (!NameMatches.Checked)
                    throw new InvalidDataException("Сверьте название товара на бумаге.");
                // Confirmed is always true here; weight and price are the converted integers
                // described on their fields.
                await verify(new
                {
                    catalogue.ShopId,
                    catalogue.DeviceId,
                    catalogue.Format,
                    catalogue.Prefix,
                    item.Item.ProductId,
                    item.Item.LfCode,
                    item.Item.Code,
                    item.Item.Name,
                    item.Item.Price,
                    Barcode = Barcode.Text.Trim(),
                    WeightMilli = (int)(Weight.Value * 1000),
                    LabelPrice = (int)(Price.Value * 100),
                    Confirmed = true
                });
                passed = true;
            }
            catch (Exception exception)
            {
                // InvalidDataException messages are shown as written, cancellation gets a "till
                // did not answer" message, and anything else gets a generic retry message.
                result.Text = exception switch
                {
                    InvalidDataException => exception.Message,
                    OperationCanceledException => "Касса Solnevik не ответила. Закройте проверку этикетки, " +
                        "вернитесь в кассу и попробуйте снова.",
                    _ => "Не удалось завершить проверку этикетки в Solnevik. " +
                        "Закройте это окно и повторите проверку."
                };
            }
            finally
            {
                // busy is cleared before the close below; otherwise the FormClosing handler would
                // cancel that close.
                busy = false;
                check.Enabled = true;
                cancel.Enabled = true;
            }
            // Closing is done after finally so that busy is already false when Close runs.
            if (passed)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };
        // This also blocks the window's own close button while a check is running.
        FormClosing += (_, e) =>
        {
            if (busy) e.Cancel = true;
        };
        // SuppressKeyPress keeps the Enter key from being passed on to the text box after focus
        // moves.
        Barcode.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            Weight.Focus();
        };
        // Focus is set once the form is shown so scanned input goes straight into the barcode
        // field.
        Shown += (_, _) => Barcode.Focus();
    }
}

/// <summary>
/// Scale search over the till's local networks and lookup of a device identity by address, both
/// refused in test mode and both logged.
/// </summary>
internal static class ScaleNetworkDiscovery
{
    /// <summary>
    /// Counts targets, logs the start, probes every target through ScaleDiscovery.Find, logs a
    /// per-outcome summary and returns the addresses that replied. Throws ScaleNetworkException
    /// when there is nothing to probe or nothing answered.
    /// </summary>
    internal static async Task<string[]> Find(AppOptions options,
        CancellationToken token, IProgress<(int Completed, int Total)>? progress = null)
    {
        if (options.Test) throw new InvalidDataException("В тесте нужен изолированный поиск весов.");
        var networks =
            ScaleNetworkAccess.Networks(ScaleNetworkAccess.Snapshot());
        // The count is taken up front for the start log entry and to fail at once with
        // "no-interface" when no suitable network exists.
        int total = ScaleDiscovery.Targets(networks).Length;
        string ranges = string.Join(", ", networks
            .Select(n => $"{n.Address}/{n.PrefixLength}").Distinct());
        ScaleDiagnosticLog.Record(options.DataDirectory, "discovery", "started", null, $"Targets={total}; interfaces={ranges}; UDP=5001");
        if (total == 0)
            throw new ScaleNetworkException("no-interface",
                "Поиск не начался: у кассы нет подходящего IPv4-адреса Ethernet или Wi-Fi. " +
                "Сохраните отчёт и проверьте подключение кассы.");
        // Counts per outcome key; a concurrent dictionary keeps the counts consistent if probe
        // callbacks overlap.
        var outcomes = new ConcurrentDictionary<string, int>();
        try
        {
            var found = await ScaleDiscovery.Find(networks, token, async (address, cancellation) =>
            {
                try
                {
                    // The network that routes to the target supplies the local source address for
                    // the probe.
                    var network = ScaleNetworkAccess.Route(address, networks);
                    var probe = await ScaleDiscovery.ProbeDetailed(new(System.Net.IPAddress.Parse(address), 5001),
                        cancellation, System.Net.IPAddress.Parse(network.Address));
                    // A socket error, when present, is tallied instead of the outcome. Only an
                    // outcome of "reply" counts as a found scale.
                    string outcome = probe.SocketError ?? probe.Outcome;
                    outcomes.AddOrUpdate(outcome, 1, (_, count) => count + 1);
                    return probe.Outcome == "reply";
                }
                catch (ScaleNetworkException e)
                {
                    // A network failure on one address is tallied under its code and returns
                    // false, so the search continues.
                    outcomes.AddOrUpdate(e.Code, 1, (_, count) => count + 1);
                    return false;
                }
            }, progress);
            // Keys are sorted so the summary lists outcomes in a stable order.
            ScaleDiagnosticLog.Record(options.DataDirectory, "discovery",
                found.Length == 0 ? "no-reply" : "found", null,
                $"Found={found.Length}; " + string.Join(", ", outcomes.OrderBy(p => p.Key)
                    .Select(p => $"{p.Key}={p.Value}")));
            // An empty result becomes an error that names the checked count and local ranges and
            // points to connecting by IP instead.
            if (found.Length == 0)
                throw new ScaleNetworkException("no-discovery-reply",
                    $"Поиск проверил {total} адресов, но не получил подходящего ответа весов. " +
                    $"Адреса кассы: {ranges}. Если IP весов известен, нажмите " +
                    "«Подключить по IP»: чтение веса проверяется отдельно от поиска.");
            return found;
        }
        catch (OperationCanceledException)
        {
            ScaleDiagnosticLog.Record(options.DataDirectory, "discovery", "cancelled");
            throw;
        }
    }

    /// <summary>
    /// A null identity is logged as "no-arp-reply" and returned; any exception is logged with its
    /// code and rethrown.
    /// </summary>
    internal static async Task<string?> Identity(AppOptions options, string address, CancellationToken token)
    {
        if (options.Test) throw new InvalidOperationException("Inject isolated device identity in tests.");
        try
        {
            string? identity =
                await ScaleNetworkAccess.Identity(address, token, null);
            if (identity == null)
                ScaleDiagnosticLog.Record(options.DataDirectory, "identity", "no-arp-reply", address);
            return identity;
        }
        catch (Exception exception)
        {
            ScaleDiagnosticLog.Record(options.DataDirectory, "identity",
                ScaleDiagnosticLog.Code(exception), address);
            throw;
        }
    }
}

/// <summary>
/// Keeps one worker process alive for weight reads and reuses it while requests carry the same
/// scope. The gate allows one Read or Stop at a time.
/// </summary>
internal sealed class ScaleWeightClient
{
    /// <summary>
    /// Starts the worker process; defaults to ScaleWorker.StartWeightSession and can be replaced
    /// through the constructor.
    /// </summary>
    private readonly Func<AppOptions, ScaleSettings, Process> start;

    private Process? process;
    /// <summary>
    /// Cancelled by Stop and StopCore to abort a read in progress on the current process.
    /// </summary>
    private CancellationTokenSource? session;
    /// <summary>
    /// Pending read of the process's standard error, awaited when the process is stopped.
    /// </summary>
    private Task<string>? errors;
    /// <summary>
    /// Scope the current process was started for; cleared whenever the process is dropped.
    /// </summary>
    private string? scope;
    private readonly SemaphoreSlim gate = new(1, 1);

    internal ScaleWeightClient(Func<AppOptions, ScaleSettings, Process>? start = null) =>
        this.start = start ?? ScaleWorker.StartWeightSession;

    /// <summary>
    /// Any change in shop, device, capture, page or connection gives a different JSON string, so
    /// Read then starts a new process.
    /// </summary>
    internal static string Scope(string? shop, string? device, string? capture,
        int page, WeightConnection connection) =>
        JsonSerializer.Serialize(new
        {
            shop,
            device,
            capture,
            page,
            connection
        }, ScaleExchange.Json);

    /// <summary>
    /// True only while a process exists and has not exited.
    /// </summary>
    internal bool Active => process is { HasExited: false };

    internal bool Matches(string expectedScope) =>
        Active && scope == expectedScope;

    /// <summary>
    /// Sends one JSON request line and reads one reply line. A new process is started unless the
    /// current one is alive with the same scope. Any failure stops the process so the next call
    /// starts fresh.
    /// </summary>
    internal async Task<WorkerResponse> Read(AppOptions options, ScaleSettings settings,
        string expectedScope, string id, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            bool reused = Matches(expectedScope);
            var clock = Stopwatch.StartNew();
            if (!reused)
            {
                // The old process is stopped before the cancellation check, so a cancelled call
                // still leaves no process of the old scope running.
                await StopCore();
                token.ThrowIfCancellationRequested();
                process = start(options, settings);
                session = new();
                scope = expectedScope;
                // Standard error is drained from the start so the child cannot stall on a full
                // error pipe.
                errors = process.StandardError.ReadToEndAsync();
            }
            // The read ends on caller cancellation, on Stop, or when
            // WeightWorkCoordinator.RequestBudget runs out.
            using var read = CancellationTokenSource.CreateLinkedTokenSource(
                token, session!.Token);
            read.CancelAfter(WeightWorkCoordinator.RequestBudget);
            try
            {
                ScaleDiagnosticLog.Record(options.DataDirectory, "weight-session", "started",
                    settings.Address, $"reused={reused}");
                await process!.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new
                {
                    action = "weight",
                    id,
                    scope = expectedScope,
                    settings.Address,
                    settings.HardwareAddress
                }, ScaleExchange.Json).AsMemory(), read.Token);
                await process.StandardInput.FlushAsync(read.Token);
                string? line = await process.StandardOutput.ReadLineAsync(read.Token);
                // null means the worker closed its output; a line over 4096 characters is rejected
                // before parsing.
                if (line == null || line.Length > 4096)
                    throw new InvalidDataException("Модуль весов завершил сеанс. Повторите чтение.");
                using var document = JsonDocument.Parse(line);
                // The echoed id must equal the request id, so a late reply to an earlier request
                // is not taken as this one.
                if (!document.RootElement.TryGetProperty("id", out var returned) ||
                    returned.GetString() != id)
                    throw new InvalidDataException("Ответ относится к другому запросу веса. Повторите чтение.");
                var value = JsonSerializer.Deserialize<WorkerResponse>(line, ScaleExchange.Json);
                if (value == null)
                    throw new InvalidDataException("Пустой ответ модуля весов.");
                ScaleWorker.RequireWeight(value);
                // A budget that ran out while the reply was being handled still fails the read.
                read.Token.ThrowIfCancellationRequested();
                ScaleDiagnosticLog.Record(options.DataDirectory, "weight-session", "ok",
                    settings.Address, $"reused={reused}; elapsedMs={clock.ElapsedMilliseconds}");
                return value;
            }
            catch
            {
                // Dropping the process here also clears scope, so the next Read starts a new
                // process.
                await StopCore();
                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The session is cancelled before waiting on the gate, so a Read holding the gate is
    /// interrupted rather than waited out.
    /// </summary>
    internal async Task Stop()
    {
        session?.Cancel();
        await gate.WaitAsync();
        try { await StopCore(); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Called only while the gate is held. Fields are cleared first so the instance shows no
    /// process even if the shutdown below throws.
    /// </summary>
    private async Task StopCore()
    {
        var current = process;
        process = null;
        scope = null;
        session?.Cancel();
        session?.Dispose();
        session = null;
        if (current == null) return;
        try
        {
            if (!current.HasExited)
            {
                try
                {
                    // Asks the worker to stop within 200 ms and closes its input; write failures
                    // are ignored since the process may already be gone.
                    await current.StandardInput.WriteLineAsync("{\"action\":\"stop\"}")
                        .WaitAsync(TimeSpan.FromMilliseconds(200));
                    current.StandardInput.Close();
                }
                catch (Exception exception) when (exception is IOException or
                    InvalidOperationException or TimeoutException) { }
                try
                {
                    // Gives the worker 1.5 seconds to exit, then kills its whole process tree and
                    // waits for the exit.
                    await current.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(1500));
                }
                catch (TimeoutException)
                {
                    // Kill errors are ignored only when the process has exited in the meantime.
                    try { if (!current.HasExited) current.Kill(true); }
                    catch (Exception exception) when ((exception is InvalidOperationException or
                            System.ComponentModel.Win32Exception) && current.HasExited) { }
                    await current.WaitForExitAsync();
                }
            }
            // The error reader is awaited and cleared, and the process disposed, on every path.
            if (errors != null) await errors;
        }
        finally
        {
            errors = null;
            current.Dispose();
        }
    }
}

/// <summary>
/// Settings storage and the two ways of running the scale worker: a long-lived weight session and a
/// one-shot exchange.
/// </summary>
internal static class ScaleWorker
{
    internal static string SettingsFile(AppOptions options) =>
        Path.Combine(options.DataDirectory, "Rongta", "connection.json");

    /// <summary>
    /// Reads the shared connection file, if any, and merges in a stored device connection through
    /// Resolve.
    /// </summary>
    internal static ScaleSettings? Settings(AppOptions options) =>
        File.Exists(SettingsFile(options))
            ? Resolve(options, JsonSerializer.Deserialize<ScaleSettings>(File.ReadAllText(SettingsFile(options)), ScaleExchange.Json))
            : null;

    /// <summary>
    /// Saved settings for the shop and device, overlaid by the stored device connection when one
    /// exists.
    /// </summary>
    internal static ScaleSettings? SettingsFor(AppOptions options, string? shop, string? device)
    {
        var settings = SavedSettingsFor(options, shop, device);
        var shared = ScaleDeviceConnection.Read(options.DataDirectory, shop, device);
        return shared == null ? settings : Apply(shared, settings);
    }

    /// <summary>
    /// Prefers the catalogue file for this shop and device, falling back to the shared file.
    /// Settings are dropped when the shop differs, or when they name a device other than the
    /// requested one; an empty AutoDeviceId matches any device.
    /// </summary>
    internal static ScaleSettings? SavedSettingsFor(AppOptions options, string? shop, string? device)
    {
        string path = CatalogueFile(options, shop, device);
        if (!File.Exists(path)) path = SettingsFile(options);
        var settings = File.Exists(path) ? JsonSerializer.Deserialize<ScaleSettings>(File.ReadAllText(path), ScaleExchange.Json) : null;
        if (settings != null && (settings.ShopId != shop ||
            settings.AutoDeviceId != "" && settings.AutoDeviceId != device))
            settings = null;
        return settings;
    }

    /// <summary>
    /// The file name is the hex SHA-256 of the JSON array [shop, device], giving one fixed-length
    /// name per pair.
    /// </summary>
    private static string CatalogueFile(AppOptions options, string? shop, string? device) =>
        Path.Combine(options.DataDirectory, "Rongta", "Catalogues",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { shop, device }))))
            + ".json");

    /// <summary>
    /// Settings without a device id are returned unchanged.
    /// </summary>
    private static ScaleSettings? Resolve(AppOptions options, ScaleSettings? value)
    {
        if (value == null || value.AutoDeviceId == "") return value;
        var shared = ScaleDeviceConnection.Read(options.DataDirectory, value.ShopId, value.AutoDeviceId);
        return shared == null ? value : Apply(shared, value);
    }

    /// <summary>
    /// When hardware address or driver directory differ, settings are rebuilt from the shared
    /// record's shop, address, driver directory, device id and hardware address, with the other
    /// fields false, zero or empty. Otherwise the address and device id are taken from the record;
    /// AutoSync stays on only for the same device, and QueueIdentity is kept only when the address
    /// is unchanged.
    /// </summary>
    private static ScaleSettings Apply(ScaleDeviceConnection shared, ScaleSettings? value)
    {
        if (value?.HardwareAddress != shared.HardwareAddress ||
            value.DriverDirectory != shared.DriverDirectory)
            return new(shared.ShopId, shared.Address, shared.DriverDirectory, false,
                false, 0, 0, false, shared.DeviceId, "",
                shared.HardwareAddress);
        return value with
        {
            Address = shared.Address,
            AutoDeviceId = shared.DeviceId,
            AutoSync = value.AutoSync && value.AutoDeviceId == shared.DeviceId,
            QueueIdentity = value.Address == shared.Address
                ? value.QueueIdentity : value.QueueTarget()
        };
    }

    /// <summary>
    /// The previous settings are first written to their own catalogue file, so switching devices
    /// keeps the old device's settings. The new value then goes to its catalogue file and the
    /// shared file, and a device connection is saved only with a device id and a valid hardware
    /// address.
    /// </summary>
    internal static void SaveSettings(AppOptions options, ScaleSettings value)
    {
        var previous = Settings(options);
        if (previous?.AutoDeviceId is { Length: > 0 })
            ScaleDeviceConnection.Write(CatalogueFile(options, previous.ShopId, previous.AutoDeviceId), previous);
        if (value.AutoDeviceId != "")
            ScaleDeviceConnection.Write(CatalogueFile(options, value.ShopId, value.AutoDeviceId), value);
        ScaleDeviceConnection.Write(SettingsFile(options), value);
        if (value.AutoDeviceId != "" && WeightReconnect.ValidIdentity(value.HardwareAddress))
            ScaleDeviceConnection.Save(options.DataDirectory, new(value.ShopId,
                value.AutoDeviceId, value.Address, value.DriverDirectory,
                value.HardwareAddress));
    }

    /// <summary>
    /// Accepts 0 to 30000 thousandths of a kilogram: 1250 returns 1250, while 30001 or a missing
    /// value throws. A failed response throws its own message, or a default one when that is blank.
    /// </summary>
    internal static int RequireWeight(WorkerResponse response)
    {
        if (!response.Ok)
            throw new InvalidDataException(string.IsNullOrWhiteSpace(response.Message)
                ? "Весы не ответили. Проверьте питание и кабель, затем повторите чтение."
                : response.Message);
        if (response.WeightMilli is >= 0 and <= 30000)
            return response.WeightMilli.Value;
        throw new InvalidDataException("Весы вернули непонятное показание. Проверьте дисплей и " +
            "повторите чтение; если ошибка остаётся, обратитесь к настройщику весов.");
    }

    /// <summary>
    /// The Route result is discarded; the call is made only for its check on the address. The
    /// process runs hidden with UTF-8 without a byte-order mark on both redirected streams.
    /// </summary>
    internal static Process StartWeightSession(AppOptions options, ScaleSettings settings)
    {
        if (options.Test) throw new InvalidOperationException("Inject isolated weight process in tests.");
        ScaleNetworkAccess.Route(settings.Address, ScaleNetworkAccess.Networks(
            ScaleNetworkAccess.Snapshot()));
        string worker = Path.Combine(AppContext.BaseDirectory,
            "ScaleWorker", "Solnevik.Scale.Worker.exe");
        if (!File.Exists(worker))
            throw new InvalidDataException("В этой сборке нет модуля весов. Установите полный выпуск Solnevik для Windows.");
        var value = Process.Start(new ProcessStartInfo(worker)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            ArgumentList = { "--weight-session" }
        });
        return value ?? throw new IOException("Не удалось запустить модуль весов.");
    }

    /// <summary>
    /// Logs the start and the result or failure of one RunCore exchange; exceptions are rethrown
    /// after logging.
    /// </summary>
    internal static async Task<WorkerResponse> Run(AppOptions options, ScaleSettings settings,
        string action, ScaleCatalogue current, ScalePreview[]? approved = null,
        CancellationToken cancellationToken = default)
    {
        ScaleDiagnosticLog.Record(options.DataDirectory, action, "started", settings.Address);
        try
        {
            var result = await RunCore(options, settings, action, current, approved, cancellationToken);
            ScaleDiagnosticLog.Record(options.DataDirectory, action,
                result.Ok ? "ok" : "failed", settings.Address, result.Stage);
            return result;
        }
        catch (Exception exception)
        {
            ScaleDiagnosticLog.Record(options.DataDirectory, action,
                ScaleDiagnosticLog.Code(exception), settings.Address,
                ScaleDiagnosticLog.Message(exception, "Ошибка модуля весов."));
            throw;
        }
    }

    /// <summary>
    /// Runs the worker once per request: one JSON document on standard input, one JSON result read
    /// from standard output after the process exits.
    /// </summary>
    private static async Task<WorkerResponse> RunCore(AppOptions options, ScaleSettings settings,
        string action, ScaleCatalogue current, ScalePreview[]? approved,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The address check runs before the test-mode check, so a non-local address is rejected
        // even in tests.
        if (!ScaleExchange.LocalAddress(settings.Address))
            throw new InvalidDataException(
                "Укажите локальный IP-адрес весов в расширенных настройках. Адрес роутера сюда не подходит.");
        if (options.Test) throw new InvalidOperationException("Inject isolated exchange in tests.");
        ScaleNetworkAccess.Route(settings.Address, ScaleNetworkAccess.Networks(
            ScaleNetworkAccess.Snapshot()));
        // Sending to the scale requires a hardware address already confirmed by a weight read.
        if (action == "apply" &&
            !WeightReconnect.ValidIdentity(settings.HardwareAddress))
            throw new InvalidDataException(
                "Перед отправкой прочитайте весы и подтвердите их подключение. Устройство ещё не закреплено за этим адресом.");
        string worker = Path.Combine(AppContext.BaseDirectory,
            "ScaleWorker", "Solnevik.Scale.Worker.exe");
        if (!File.Exists(worker))
            throw new InvalidDataException("В этой сборке нет модуля весов. Установите полный выпуск Solnevik для Windows.");
        ProcessStartInfo start = new(worker)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        using var process = Process.Start(start) ??
            throw new IOException();
        // Both output streams are read from the start so the worker cannot stall on full pipes
        // while input is written.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        try
        {
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(new
            {
                action,
                settings.Address,
                settings.DriverDirectory,
                settings.HardwareAddress,
                backupDirectory = Path.Combine(options.DataDirectory, "Rongta", "Backups"),
                current,
                approved,
                settings.LabelId
            }, ScaleExchange.Json));
            // Closing input marks the end of the request for the worker.
            process.StandardInput.Close();
            // Weight gets 10 seconds and every other action 3 minutes; caller cancellation also
            // ends the wait.
            await process.WaitForExitAsync().WaitAsync(action == "weight"
                ? TimeSpan.FromSeconds(10) : TimeSpan.FromMinutes(3), cancellationToken);
        }
        catch
        {
            // On timeout, cancellation or a write failure the whole process tree is killed before
            // reporting.
            if (!process.HasExited)
            {
                process.Kill(true);
                await process.WaitForExitAsync();
            }
            // Caller cancellation surfaces as OperationCanceledException; any other failure
            // becomes the timeout message.
            cancellationToken.ThrowIfCancellationRequested();
            throw new InvalidDataException(action == "weight"
                ? "Чтение веса прервано или весы не ответили за 10 секунд. Повторите взвешивание."
                : "Обмен прервался или занял больше трёх минут. Перед повтором Solnevik должна заново прочитать весы.");
        }
        string raw = await output;
        // Only the first line of standard error is used, and it is appended to the log only when
        // it is 1 to 80 characters long.
        string error = (await errors).Split('\n')[0].Trim();
        // Output above 8,000,000 characters is rejected before parsing.
        if (raw.Length > 8_000_000)
            throw new InvalidDataException("Неожиданный ответ модуля весов.");
        try
        {
            var result = JsonSerializer.Deserialize<WorkerResponse>(raw, ScaleExchange.Json) ??
                throw new InvalidDataException("Модуль весов не вернул результат. Повторите чтение.");
            if (!result.Ok)
                ScaleDiagnosticLog.Record(options.DataDirectory, action, "worker-failed",
                    settings.Address,
                    error.Length > 0 && error.Length <= 80
                        ? result.Stage + " · " + error : result.Stage);
            // A weight result must also pass RequireWeight; other actions return failed results to
            // the caller as they are.
            if (action == "weight") RequireWeight(result);
            return result;
        }
        catch (JsonException)
        {
            // Malformed JSON from the worker is reported as an InvalidDataException with reinstall
            // advice.
            throw new InvalidDataException(
                "Модуль весов вернул непонятный ответ. Повторите чтение; " +
                "если ошибка остаётся, переустановите Solnevik поверх текущей версии.");
        }
    }
}
