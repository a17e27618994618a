/*
 * A console worker for a label scale. Given the single argument --weight-session, it hands stdin
 * and stdout to a long-running weight session server. Given no arguments, it reads one JSON
 * request from stdin, performs a preview, apply or weight action, and writes one JSON response to
 * stdout. Before touching the device, a request checks the address and catalogue, picks the local
 * network route, confirms the device's hardware identity, and takes a per-address named mutex.
 * Preview and apply go through RongtaDriver, a wrapper over a native library, wrapped in an
 * identity-bound transport; weight reads use a separate session on port 5001.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Solnevik.Scale;

internal static class Program
{
    private static int Main(string[] args)
    {
        // UTF-8 without a byte-order mark, so no preamble is written ahead of the JSON on stdout.
        var utf8 = new UTF8Encoding(false);
        Console.OutputEncoding = utf8;
        Console.InputEncoding = utf8;

        // Session mode needs exactly this one argument; any other non-empty argument list exits
        // with code 1 below.
        if (args is { Length: 1 } && args[0] == "--weight-session") return WeightSessionServer.Run(Console.In, Console.Out, WeightSessionDevice.Open);

        if (args.Length != 0) return 1;
        // Declared outside the try so the catch can choose the weight-specific fallback message
        // and report the last stage reached.
        var weight = false; var stage = "request";
        try
        {
            var input = Console.In.ReadToEnd();
            // The whole of stdin is read before this check, and the limit counts UTF-16
            // characters, not bytes.
            if (input.Length > 8_000_000) throw new InvalidDataException("Слишком большой запрос.");
            // A JSON literal null deserializes to null and is rejected here as well.
            var request = JsonSerializer.Deserialize<Request>(input, ScaleExchange.Json) ?? throw new InvalidDataException();
            weight = request.Action == "weight";
            // An unknown action or a non-local address is rejected before any network or driver
            // access.
            if (request.Action is not ("preview" or "apply" or "weight") || !ScaleExchange.LocalAddress(request.Address))
                throw new InvalidDataException("Укажите локальный IP-адрес весов в расширенных настройках подключения.");
            // Preview and apply need a catalogue; a weight read skips catalogue validation.
            if (request.Action != "weight") ScaleExchange.Validate(request.Catalogue ?? throw new InvalidDataException("Нет каталога"));
            stage = "route";
            // The chosen route's local Address is later parsed as the host endpoint for weight
            // sessions.
            var active = ScaleNetworkAccess.Route(request.Address, ScaleNetworkAccess.Networks(ScaleNetworkAccess.Snapshot()));
            stage = "identity";
            // First the identity's format is checked, then it is compared with a live lookup; the
            // lambda defers that lookup until RequireIdentity runs it.
            if (!WeightReconnect.ValidIdentity(request.HardwareAddress)) throw new InvalidDataException("Устройство не подтверждено. Прочитайте весы или подключите их по IP перед обменом.");
            ScaleNetworkAccess.RequireIdentity(request.HardwareAddress, () => ScaleNetworkAccess.Identity(request.Address, CancellationToken.None).GetAwaiter().GetResult());
            // A named mutex keyed by the address makes concurrent workers for the same scale in
            // the same session exclude each other.
            using var mutex = new Mutex(false, "Local\\SolnevikRongta-" + request.Address);
            bool locked;
            // WaitOne(0) does not wait. An abandoned mutex is still acquired by this thread, so it
            // counts as locked.
            try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new InvalidDataException("Другой обмен с этими весами ещё выполняется.");

            // Names are checked before the driver is loaded, so a bad name fails without opening a
            // connection.
            if (request.Action == "apply")
                RongtaDriver.ValidateNames((request.Approved ?? []).Select(p => p.Item));
            if (request.Action == "weight")
            {
                stage = "weight-connect";
                // Identity is checked again right before connecting and again after reading, so a
                // device that changed at this address during the read does not get its value
                // reported.
                ScaleNetworkAccess.RequireIdentity(request.HardwareAddress, () => ScaleNetworkAccess.Identity(request.Address, CancellationToken.None).GetAwaiter().GetResult());
                var device = new IPEndPoint(IPAddress.Parse(request.Address), 5001);
                var host = IPAddress.Parse(active.Address);
                using var session = new ScaleWeightSession(device, host);
                stage = "weight";
                var value = ScaleWeight.Stable(session.ReadWeight);
                ScaleNetworkAccess.RequireIdentity(request.HardwareAddress, () => ScaleNetworkAccess.Identity(request.Address, CancellationToken.None).GetAwaiter().GetResult());
                Console.Write(JsonSerializer.Serialize(new Response(true, "Показание получено", null, null, value, stage), ScaleExchange.Json));
                return 0;
            }
            stage = "driver-connect";
            using var driver = new RongtaDriver(request.DriverDirectory, request.Address);
            var safeTransport = new IdentityBoundScaleTransport(driver, request.HardwareAddress,
                () => ScaleNetworkAccess.Identity(request.Address, CancellationToken.None).GetAwaiter().GetResult());
            var catalogue = request.Catalogue;
            stage = request.Action;
            Response response;
            if (request.Action == "preview")
            {
                var device = safeTransport.Read();
                // Each row's name is checked on its own; a failing row is kept, marked with its
                // Problem and Changed=false, instead of failing the whole preview.
                var rows = ScaleExchange.Preview(catalogue, device, request.LabelId)
                    .Select(p => { try { RongtaDriver.ValidateNames([p.Item]); return p; } catch (InvalidDataException error) { return p with { Problem = error.Message, Changed = false }; } })
                    .ToArray();
                response = new Response(true, "Каталог прочитан из весов.", rows, null, Stage: null, Inventory: ScaleExchange.Inventory(catalogue, device));
            }
            else
            {
                // Apply is handed the backup writer as a callback that receives the rows to
                // persist.
                var result = ScaleExchange.Apply(safeTransport, catalogue, request.Approved ?? [], rows =>
                {
                    // A relative path is refused, so the backup is never resolved against the
                    // working directory.
                    if (!Path.IsPathFullyQualified(request.BackupDirectory)) throw new InvalidDataException("Не указана папка резервных копий.");
                    Directory.CreateDirectory(request.BackupDirectory);
                    // A UTC timestamp plus a GUID makes the name unique; with CreateNew, an
                    // existing file causes an exception instead of being overwritten.
                    var path = Path.Combine(request.BackupDirectory, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".json");
                    using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    JsonSerializer.Serialize(file, new
                    {
                        Format = "solnevik-rongta-before-write-v1", request.Address, CatalogueShop = catalogue.ShopId, CreatedAtUtc = DateTime.UtcNow, Rows = rows
                    }, ScaleExchange.Json);
                    // flushToDisk forces the backup onto storage, not just out of the stream
                    // buffer.
                    file.Flush(flushToDisk: true);
                }, request.LabelId);
                response = new Response(result.Ok, result.Message, Result: result);
            }
            Console.Write(JsonSerializer.Serialize(response with { Stage = stage }, ScaleExchange.Json));
            return 0;
        }
        catch (Exception error)
        {
            // Only the diagnostic code goes to stderr; stdout still gets a well-formed JSON
            // failure.
            Console.Error.Write(ScaleDiagnosticLog.Code(error));
            // Only InvalidDataException and ScaleNetworkException messages reach the desktop; any
            // other exception, including the driver's IOException, gets a generic text.
            var stableMessage = error is InvalidDataException or ScaleNetworkException;
            Console.Write(JsonSerializer.Serialize(new Response(false, stableMessage
                ? error.Message
                : weight ? "Не удалось прочитать вес. Проверьте питание и кабель, затем повторите. Если ошибка остаётся, попросите настройщика проверить драйвер и прошивку весов."
                : "Не удалось выполнить обмен с весами. Если отправка уже началась, заново прочитайте весы.", null, null, Stage: stage), ScaleExchange.Json));
            return 1;
        }
    }
}

/// <summary>
/// IScaleTransport over the native Rongta library. The constructor loads and configures the library
/// and opens a connection, Read and Write call its exports, and Dispose disconnects and frees it.
/// </summary>
internal sealed class RongtaDriver : IScaleTransport, IDisposable
{
    [DllImport("kernel32.dll")]
    private static extern uint GetACP();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint flags);
    /// <summary>
    /// Uses Windows-1251 with exception fallback, so an unrepresentable character throws during
    /// GetByteCount. Names over 36 bytes or containing a straight quote or backslash throw the same
    /// exception, so every case ends in one message.
    /// </summary>
    internal static void ValidateNames(IEnumerable<ScaleItem> items)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        try
        {
            foreach (var item in items)
                if (encoding.GetByteCount(item.Name) > 36 || item.Name.IndexOfAny(['"', '\\']) >= 0) throw new EncoderFallbackException();
        }
        catch (EncoderFallbackException)
        {
            throw new InvalidDataException("Для драйвера нужно название до 36 символов Windows-1251 без прямых кавычек и обратной косой черты. Кавычки можно заменить на «ёлочки» в Solnevik.");
        }
    }

    private readonly IntPtr library;
    private readonly Disconnect disconnect;
    private readonly Upload upload;
    private readonly Download download;
    private readonly Encoding ansi;
    /// <summary>
    /// -1 means not connected, so Dispose skips the disconnect call.
    /// </summary>
    private int connection = -1;

    public RongtaDriver(string directory, string address)
    {
        // The process must be 32-bit to load this native library.
        if (Environment.Is64BitProcess) throw new InvalidDataException("Модуль весов должен быть 32-битным.");
        // The system ANSI code page must be 1251; the strings passed to and read from the library
        // are converted with it.
        if (GetACP() != 1251) throw new InvalidDataException("Для этого драйвера Rongta нужна русская системная кодировка Windows-1251. Обратитесь к настройщику кассы; настройки Windows автоматически не меняются.");
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ansi = Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        // The sentinel value selects the Rongta folder next to the executable.
        var bundled = directory == RongtaBundle.Bundled;
        if (bundled) directory = Path.Combine(AppContext.BaseDirectory, "Rongta");
        RongtaBundle.Validate(directory, bundled);
        var libraryPath = Path.Combine(directory, "rtslabelscale.dll");
        var configuration = Path.Combine(directory, "SYSTEM.CFG");
        // 0x1000 limits later DLL searches for the process to the default directories.
        if (!SetDefaultDllDirectories(0x1000)) throw new InvalidDataException("Не удалось ограничить загрузку библиотеки весов.");
        library = NativeLibrary.Load(libraryPath, typeof(RongtaDriver).Assembly,
            DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32);
        // If any export is missing or any later step fails, the catch frees the library before
        // rethrowing.
        try
        {
            disconnect = Export<Disconnect>("rtscaleDisConnect");
            upload = Export<Upload>("rtscaleUploadPluData");
            download = Export<Download>("rtscaleDownLoadPLU");
            var original = File.ReadAllText(configuration, ansi);
            var temporary = Path.Combine(Path.GetTempPath(), "solnevik-rongta-" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                // Works on a temporary copy, so the original SYSTEM.CFG is never modified.
                var lines = original.Split('\n').ToList();
                var inSettings = "";
                for (var i = 0; i < lines.Count; i++)
                {
                    var trimmed = lines[i].Trim();
                    // The current section is tracked by any line starting with '['; only
                    // DecimalDigits and LfcodeLen lines inside [Setting] are blanked.
                    if (trimmed.StartsWith('[')) inSettings = trimmed;
                    if (inSettings.Equals("[Setting]", StringComparison.OrdinalIgnoreCase) &&
                        (trimmed.StartsWith("DecimalDigits=", StringComparison.OrdinalIgnoreCase) ||
                         trimmed.StartsWith("LfcodeLen=", StringComparison.OrdinalIgnoreCase)))
                        lines[i] = "";
                }
                var settingsStart = lines.FindIndex(l => l.Trim().Equals("[Setting]", StringComparison.OrdinalIgnoreCase));
                if (settingsStart < 0) { lines.Add("[Setting]"); settingsStart = lines.Count - 1; }
                // Forced values go right after the first [Setting] header. For example,
                // "[Setting]","DecimalDigits=3","" becomes
                // "[Setting]","DecimalDigits=2","LfcodeLen=6","","".
                lines.InsertRange(settingsStart + 1, ["DecimalDigits=2", "LfcodeLen=6"]);
                File.WriteAllText(temporary, string.Join("\n", lines), ansi);
                if (WithText(temporary, p => Export<LoadIni>("rtscaleLoadIniFile")(p)) != 0) throw new InvalidDataException("Не удалось прочитать настройки драйвера.");
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // Baud is passed as 0, and the driver returns the connection id through the ref
            // argument.
            if (WithText(address, p => Export<Connect>("rtscaleConnect")(p, 0, ref connection)) != 0) throw new InvalidDataException("Весы не отвечают. Проверьте питание, адрес и подключение к тому же роутеру.");
        }
        catch { NativeLibrary.Free(library); throw; }
    }

    /// <summary>
    /// Upload invokes the callback once per row. Exceptions must not escape into native code, so
    /// the first one is captured and later rows are ignored.
    /// </summary>
    public List<JsonObject> Read()
    {
        var rows = new List<JsonObject>();
        Exception? failure = null;
        Callback callback = (pointer, number, count) =>
        {
            try
            {
                if (failure is not null) return;
                // Caps the catalogue at 10,000 rows.
                if (rows.Count >= 10_000) throw new InvalidDataException("В весах больше 10 000 товаров.");
                var length = 0;
                while (length < 65_536 && Marshal.ReadByte(pointer, length) != 0) length++;
                if (length == 65_536) throw new InvalidDataException("Некорректный ответ драйвера.");
                var bytes = new byte[length]; Marshal.Copy(pointer, bytes, 0, length);
                rows.Add(JsonNode.Parse(ansi.GetString(bytes))?.AsObject() ?? throw new InvalidDataException("Пустой ответ драйвера."));
            }
            catch (Exception error) { failure = error; }
        };
        var result = upload(connection, callback);
        // Keeps the delegate reachable until Upload returns, so its native thunk stays valid
        // during the callbacks.
        GC.KeepAlive(callback);
        // A negative result or any captured failure discards every row read so far.
        if (failure is not null || result < 0) throw new InvalidDataException("Не удалось полностью прочитать каталог весов. Ничего не отправлено этим чтением.");
        return rows;
    }

    public void Write(IReadOnlyList<JsonObject> items, int packet)
    {
        // A packet holds 1 to 4 rows, and the packet index must not be negative.
        if (items.Count is < 1 or > 4 || packet < 0) throw new InvalidDataException("Неверный размер пакета товаров.");
        // Only the name matters here; the other ScaleItem fields are placeholders.
        ValidateNames(items.Select(row => new ScaleItem(1, "000001", ScaleExchange.Name(row), 100, "", "", "", 0)));
        // Relaxed escaping leaves Cyrillic unescaped so it encodes as 1251; any backslash left,
        // such as from an escaped quote or control character, is rejected next.
        var text = JsonSerializer.Serialize(items, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        if (text.Contains('\\')) throw new InvalidDataException("В дополнительных полях есть неподдерживаемое экранирование. Пакет не отправлен.");
        if (WithText(text, p => download(connection, p, packet)) != 0) throw new IOException("Весы не подтвердили пакет товаров.");
    }

    public void Dispose()
    {
        // The library is freed even if disconnect throws.
        try { if (connection >= 0) disconnect(connection); }
        finally { NativeLibrary.Free(library); }
    }
    private T Export<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
    /// <summary>
    /// Appends a NUL terminator and encodes with 1251; the pointer is valid only while the action
    /// runs.
    /// </summary>
    private int WithText(string value, Func<IntPtr, int> action)
    {
        var bytes = ansi.GetBytes(value + '\0');
        var pointer = Marshal.AllocHGlobal(bytes.Length);
        try { Marshal.Copy(bytes, 0, pointer, bytes.Length); return action(pointer); }
        finally { Marshal.FreeHGlobal(pointer); }
    }

    /// <summary>
    /// StdCall delegate shapes for the library's exports.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Callback(IntPtr json, int number, int count);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Connect(IntPtr address, int baud, ref int id);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Disconnect(int id);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Upload(int id, Callback callback);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Download(int id, IntPtr json, int packet);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int LoadIni(IntPtr file);
}

/// <summary>The desktop's one-shot request on stdin; it writes the catalogue as "current".</summary>
internal sealed record Request(string Action, string Address, string DriverDirectory, string? HardwareAddress, string BackupDirectory,
    [property: System.Text.Json.Serialization.JsonPropertyName("current")] ScaleCatalogue? Catalogue, ScalePreview[]? Approved, int? LabelId);

/// <summary>The one JSON answer on stdout, read by the desktop as its WorkerResponse.</summary>
internal sealed record Response(bool Ok, string Message, ScalePreview[]? Preview = null, ScaleResult? Result = null,
    int? WeightMilli = null, string? Stage = null, ScaleInventoryRow[]? Inventory = null);
