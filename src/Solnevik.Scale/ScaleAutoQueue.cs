/*
 * Keeps a disk-backed queue of catalogue items to send to a scale, one JSON file per settings
 * context, and advances it one step per call to Tick. Each Tick reads the catalogue through the
 * injected delegates and merges it into the saved queue (Observe). It then previews the scale,
 * acknowledges recovered creations, marks items synced or failed, and sends at most four changed
 * items before reading back to verify them. The shared State is replaced as a whole record on each
 * change and written to disk at set points. The busy flag keeps ticks and manual actions from
 * overlapping, and failures push the next attempt back with a capped exponential delay.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Solnevik.Scale;

/// <summary>
/// The delegates do the real work: reading the catalogue, previewing the scale, applying changes,
/// and posting pages. The active delegate is checked between awaits, so a closed window or changed
/// setting stops a tick partway through.
/// </summary>
public sealed class ScaleAutoQueue(
    string directory, string target, string shopId, int labelId,
    Func<Task<ScaleCatalogue>> read,
    Func<ScaleCatalogue, Task<ScalePreview[]>> preview,
    Func<ScaleCatalogue, ScalePreview[], Task<ScaleResult>> apply,
    Func<string, object, Task> writePage,
    Func<bool> active,
    Func<DateTimeOffset>? clock = null,
    string? expectedIdentity = null
) {
    /// <summary>No queue: automatic sending is off until the desktop builds one for its settings.</summary>
    public static ScaleAutoQueue? Empty => null;
    /// <summary>
    /// The clock can be replaced, so retry times and VerifiedAt stamps can be controlled; otherwise
    /// it is UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> clock = clock ?? (() => DateTimeOffset.UtcNow);
    /// <summary>
    /// An identity that fails WeightReconnect.ValidIdentity stops construction. Null turns off the
    /// hardware-address check in Observe.
    /// </summary>
    private readonly string? expectedIdentity = expectedIdentity != null && !WeightReconnect.ValidIdentity(expectedIdentity)
        ? throw new InvalidDataException("Некорректная привязка весов") : expectedIdentity;
    /// <summary>
    /// Path of the queue file that is currently loaded. It stays null until Observe loads a
    /// context, and Save does nothing while it is null.
    /// </summary>
    private string? file;
    /// <summary>
    /// Set and cleared only by Tick, the clearing in its finally block. Retry and ConfirmReview
    /// return without acting while it is set.
    /// </summary>
    private bool busy;
    public ScaleQueueState? State { get; private set; }
    public string? FailureCode { get; private set; }
    public string Message { get; private set; }= "Ожидаем каталог Solnevik";
    public bool Busy => busy;
    /// <summary>
    /// Uppercase hex of SHA-256, always 64 characters, so it can be used as a file name.
    /// </summary>
    static string Digest(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Full JSON form of a catalogue, so Fresh treats any change in any field as a change.
    /// </summary>
    static string Snapshot(ScaleCatalogue c) => JsonSerializer.Serialize(c, ScaleExchange.Json);
    /// <summary>
    /// Item contents are left out of the hash, so price edits keep the same queue file. A different
    /// target, shop, device, format, prefix or label gives a separate file.
    /// </summary>
    string Context(ScaleCatalogue c) => Digest(JsonSerializer.Serialize(new { target, c.ShopId, c.DeviceId, c.Format, c.Prefix, LabelId = labelId }));
    /// <summary>
    /// Throws InvalidDataException, which Tick's catch shows as the message with no FailureCode.
    /// </summary>
    void CheckActive() { if (!active()) throw new InvalidDataException("Автоотправка приостановлена: окно или настройки изменились"); }
    async Task<ScaleCatalogue> Read() {
        CheckActive();
        // Checked again after the await because settings may change while the read is pending.
        var c = await read();CheckActive();ScaleExchange.Validate(c);
        if (c.Protocol != 2 || c.ShopId != shopId || !ScaleExchange.Labels.Contains(labelId))
            throw new InvalidDataException("Магазин или проверенный шаблон этикетки изменился");
        return c;
    }
    /// <summary>
    /// Writes a temp file, flushes it to disk, then replaces the real file. A crash leaves either
    /// the old queue or the new one, never a half-written file.
    /// </summary>
    void Save() {
        if (State is null || file is null) return;
        Directory.CreateDirectory(directory);
        var tmp = file + ".tmp";
        using(var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)){
            JsonSerializer.Serialize(output, State, ScaleExchange.Json);
            output.Flush(true);
        }
        File.Move(tmp, file, true);
    }
    void Observe(ScaleCatalogue c) {
        var ctx = Context(c);
        // Runs only on a context change; otherwise the in-memory state is reused and only the
        // entries are merged.
        if (State?.Context != ctx) {
            State = null;file = null;
            var path = Path.Combine(directory, ctx + ".json");
            ScaleQueueState? loaded;
            try{loaded = File.Exists(path)
                ? JsonSerializer.Deserialize<ScaleQueueState>(File.ReadAllText(path), ScaleExchange.Json)
                : new(1, ctx, [], 0, null, false, null);}
            catch(JsonException){
                throw new InvalidDataException("Файл очереди весов повреждён. Сохраните папку данных и обратитесь за помощью");
            }
            // Duplicate product ids are rejected here because the ToDictionary call below would
            // throw on them.
            if(loaded is null || loaded.Version != 1 || loaded.Context != ctx
                || loaded.Entries is null || loaded.Entries.Any(e=>e.Item is null
                || e.State is not ("queued"or"sending"or"synced"or"error"))
                || loaded.Entries.Select(e=>e.Item.ProductId).Distinct().Count()!=loaded.Entries.Length)
                throw new InvalidDataException("Не удалось прочитать очередь весов. Сохраните папку данных и обратитесь за помощью");
            file = path;State = loaded;
            // When the scale's saved address differs from the bound one, every entry is requeued
            // and its verification cleared. Review is required only if the queue had entries:
            // three entries turn RequiresReview on, while zero entries keep the loaded value.
            if (expectedIdentity != null && loaded.HardwareAddress != expectedIdentity)
                State = loaded with { HardwareAddress = expectedIdentity,
                    RequiresReview = loaded.RequiresReview || loaded.Entries.Length > 0,
                    Entries = [.. loaded.Entries.Select(e => e with { State = "queued",
                        Message = "Привязка устройства изменилась. Проверьте каталог и очередь",
                        VerifiedAt = null })] };
        }
        var old = State.Entries.ToDictionary(e => e.Item.ProductId);
        // Entries are rebuilt in catalogue order, so products that have left the catalogue drop
        // out of the queue.
        var entries = c.Items.Select(i => {
            // An unchanged item keeps its state and hashes. Sending becomes queued so that the
            // interrupted write is checked again on the next pass.
            if (old.TryGetValue(i.ProductId, out var prior) && prior.Item == i)
                return prior with { State = prior.State == "sending" ? "queued" : prior.State,
                    Message = prior.State == "sending"
                        ? "Проверим результат прерванной отправки" : prior.Message };
            return new ScaleQueueEntry(i, "queued",
                "Ожидает отправки", null,
                prior?.Item.LfCode == i.LfCode && prior.Item.Code == i.Code
                    ? prior.BeforeHash : "",
                prior?.Item.LfCode == i.LfCode && prior.Item.Code == i.Code
                    ? prior.ExpectedHash : "");
        }).ToArray();
        State = State with { Entries = entries };
        Save();
    }
    /// <summary>
    /// A verified update stamps the time and clears both hashes, since the record no longer needs
    /// matching against an interrupted write.
    /// </summary>
    void Set(ScaleItem item, string state, string message, bool verified = false) {
        State = State! with { Entries = [.. State.Entries.Select(e => e.Item.ProductId != item.ProductId ? e
            : e with { State = state, Message = message, VerifiedAt = verified ? clock() : e.VerifiedAt,
                BeforeHash = verified ? "" : e.BeforeHash,
                ExpectedHash = verified ? "" : e.ExpectedHash })] };
    }
    /// <summary>
    /// If the catalogue changed since c was read, the queue is merged with the newer version before
    /// the tick is aborted, so the next tick starts from current data.
    /// </summary>
    async Task Fresh(ScaleCatalogue expected) {
        var now = await Read();
        if (Snapshot(now) != Snapshot(expected)) {
            Observe(now);
            throw new InvalidDataException("Каталог изменился. Отправим последнюю цену при следующей проверке");
        }
    }
    /// <summary>
    /// Creations are acknowledged only against a catalogue that is unchanged, so the page receives
    /// fields that still match.
    /// </summary>
    async Task Complete(ScaleCatalogue c, ScaleAcknowledgement[] items) {
        await Fresh(c);
        await writePage("completeScaleCreations",
            new { c.ShopId, c.DeviceId, c.Format, c.Prefix, Items = items });
    }
    /// <summary>
    /// Also clears the backoff, so the next Tick does not wait for RetryAt.
    /// </summary>
    public void Retry() {
        if (busy || State is null) return;
        State = State with { RetryAt = null, Failures = 0, Entries = [.. State.Entries
            .Select(e => e.State is "error" ? e with { State = "queued", Message = "Повторная проверка" } : e)] };
        Save();
    }
    public void ConfirmReview() {
        if (busy || State is null) return;
        State = State with { RequiresReview = false,
            Entries = [.. State.Entries.Select(e => e with { BeforeHash = "", ExpectedHash = "" })] };
        Retry();Save();
    }
    public async Task Tick() {
        if (busy || !active()) return;busy = true;
        try {
            var c = await Read();
            Observe(c);
            if (State!.RequiresReview) {
                Message = "Автоотправка остановлена: проверьте каталог весов";
                return;
            }
            if(!State.Entries.Any(e=>e.State is "queued"or"sending")){
                Message = Summary();
                return;
            }
            // Returns with a waiting message while the backoff time has not yet passed.
            if(State.RetryAt is { } retryAt && retryAt > clock()) {
                Message = "Ожидаем повторной проверки: "
                    + retryAt.ToLocalTime().ToString("HH:mm:ss");
                return;
            }
            Message = "Читаем весы перед отправкой…";
            var scanned = await preview(c);CheckActive();
            // Items already on the scale but not yet bound are reserved first. The catalogue and
            // preview are then read again so later steps see the bindings.
            var missing = scanned.Where(p =>
                p.NeedsBinding && !p.IsNew && p.Problem == "").ToArray();
            if(missing.Length>0){
                await Fresh(c);await writePage("reserveScaleItems",
                    ScaleExchange.ExistingBindingRequest(c, missing));
                c = await Read();Observe(c);scanned = await preview(c);CheckActive();
            }
            foreach(var p in scanned){
                var prior = State.Entries.Single(i=>i.Item.ProductId==p.Item.ProductId);
                // The scale record matches neither the saved pre-write hash nor the expected
                // post-write hash, so the result of the earlier send is unknown and automatic
                // sending stops.
                if(prior.ExpectedHash!=""&&p.Problem==""&&!p.IsNew
                    &&p.BeforeHash!=prior.BeforeHash&&p.BeforeHash!=prior.ExpectedHash)
                {
                    State = State with{RequiresReview=true};
                    Set(p.Item,"error","После прерванной отправки запись отличается от исходной и отправленной. Проверьте каталог",false);
                }
            }
            if(State.RequiresReview){
                Save();Message="Автоотправка остановлена: неизвестный результат предыдущей записи";
                return;
            }
            // Records the scale already holds from an interrupted creation are acknowledged. The
            // catalogue is then re-read so these items stop showing as changed.
            var recovered = scanned.Where(p => p.Recovered && p.Problem == "")
                .Select(p => new ScaleAcknowledgement(p.Item.ProductId, p.Item.LfCode,
                    p.Item.Code, p.BeforeHash)).ToArray();
            if (recovered.Length > 0) {
                await Complete(c, recovered);
                c = await Read();Observe(c);scanned = await preview(c);CheckActive();
            }
            foreach (var p in scanned) {
                if (p.Problem != "") Set(p.Item, "error", p.Problem);
                else if (p.IsNew && p.LabelId != labelId)
                    Set(p.Item, "error", "Изменился проверенный шаблон этикетки");
                else if (!p.Changed && !p.Recovered) Set(p.Item, "synced",
                    "Цена и название проверены на весах", true);
            }
            // Sends in batches of at most four, and only entries still queued, not errors.
            var selected = scanned.Where(p => p.Changed && !p.Recovered && p.Problem == ""
                && (!p.IsNew || p.LabelId == labelId) && State.Entries.Any(e =>
                    e.Item.ProductId == p.Item.ProductId && e.State == "queued"))
                .Take(4).ToArray();
            Save();
            if (selected.Length == 0) {
                Message = Summary();
                return;
            }
            // A missing or short ExpectedHash would make the later interrupted-write check
            // impossible, so sending is refused.
            if(selected.Any(p=>p.ExpectedHash.Length!=64||!p.ExpectedHash.All(char.IsAsciiHexDigit)))
                throw new InvalidDataException("Обновите модуль весов: для автоотправки нужна проверка полного содержимого записи");
            await Fresh(c);
            var unbound = selected.Where(p=>p.NeedsBinding).ToArray();
            if(unbound.Length>0){
                await writePage("reserveScaleItems", new {
                    c.ShopId,c.DeviceId,c.Format,c.Prefix,
                    Items=unbound.Select(p=>new{p.Item.ProductId,p.Item.LfCode,p.Item.Code,p.Item.Name,p.Item.Price,p.CreationHash,p.Item.PendingHashes}).ToArray()});
                var reserved=await Read();
                // Reservation must not change the context; otherwise the items would belong to a
                // different queue file.
                if(Context(reserved)!=Context(c))throw new InvalidDataException("Настройки кассы изменились");
                selected = selected.Select(p=>{
                    var i=reserved.Items.Single(i=>i.ProductId==p.Item.ProductId);
                    if(i.Name!=p.Item.Name||i.Price!=p.Item.Price||i.LfCode!=p.Item.LfCode||i.Code!=p.Item.Code)
                        throw new InvalidDataException("Товар изменился при резервировании. Проверим его заново");
                    return p with{Item=i,NeedsBinding=false};
                }).ToArray();
                c=reserved;Observe(c);
            }
            foreach (var p in selected) Set(p.Item, "sending", "Отправляем и проверяем чтением обратно");
            State = State with { Entries = [.. State.Entries.Select(e =>
                selected.FirstOrDefault(p => p.Item.ProductId == e.Item.ProductId) is { } sp
                    ? e with { BeforeHash = sp.BeforeHash, ExpectedHash = sp.ExpectedHash } : e)] };
            Save();
            await Fresh(c);
            CheckActive();
            Message = $"Отправляем: {selected.Length}";
            var result = await apply(c, selected);
            if (result.RequiresReview) {
                State = State with { RequiresReview = true };
                Save();
            }
            if (result.Created is { Length: > 0 })
                await Complete(c, result.Created);
            // Read back so that synced is set only from what the catalogue reports after the send.
            var latest = await Read();
            if(Context(latest)!= Context(c))throw new InvalidDataException("Настройки кассы изменились после отправки");
            Observe(latest);
            foreach (var p in selected) {
                var now = latest.Items.SingleOrDefault(i => i.ProductId == p.Item.ProductId);
                if (now is null) continue;
                // Synced only when apply succeeded and the current item equals the sent one with
                // PendingHashes cleared. Anything else is requeued for another read.
                if (result.Ok && now == p.Item with { PendingHashes = "" })
                    Set(now, "synced", "Цена и название проверены на весах", true);
                else Set(now, "queued", "Нужно повторное чтение весов");
            }
            // Thrown after the per-item states are set, so the catch applies backoff while keeping
            // the synced entries.
            if (!result.Ok) throw new InvalidDataException(result.Message);
            State = State with { Failures = 0, RetryAt = null };
            Save();Message = Summary();FailureCode=null;
        } catch (Exception error) {
            FailureCode = error is InvalidDataException ? null : ScaleDiagnosticLog.Code(error);
            Message = error is InvalidDataException ? error.Message
                : "Обмен с весами не удался. Очередь сохранена, Solnevik повторит отправку";
            if (State is { } current) {
                // Failures are capped at 6; the delay is min(300, 10·2^failures) seconds. That
                // gives 20s, 40s, 80s and 160s for the first four failures, and 300s from the
                // fifth onward (10·32 = 320 is capped).
                var failures = Math.Min(current.Failures + 1, 6);
                State = current with {
                    Failures = failures, RetryAt = clock().AddSeconds(Math.Min(300, 10 * (1 << failures))),
                    Entries = [.. State.Entries.Select(e => e.State is "sending" or "queued"
                        ? e with { State = "queued", Message = Message } : e)] };
                // A failed save replaces the message but does not rethrow, so the finally block
                // still clears busy.
                try { Save(); }
                catch { Message = "Не удалось сохранить очередь весов. Проверьте свободное место и права на папку данных"; }
            }
        } finally { busy = false; }
    }
    /// <summary>
    /// Sending counts as queued. Before any context is loaded, the current message is returned
    /// instead.
    /// </summary>
    public string Summary() => State is null ? Message
        : $"В очереди: {State.Entries.Count(e => e.State is "queued" or "sending")}; ошибок: "
        + $"{State.Entries.Count(e => e.State == "error")}; проверено: "
        + $"{State.Entries.Count(e => e.State == "synced")}";
    bool Eligible(ScalePreview p) => p.Changed && !p.Recovered && p.Problem == ""
        && (!p.IsNew || p.LabelId == labelId) && State!.Entries.Any(e =>
            e.Item.ProductId == p.Item.ProductId && e.State == "queued");
    ScaleQueueEntry Waiting(ScaleQueueEntry e) => e.State is "sending" or "queued"
        ? e with { State = "queued", Message = Message } : e;
}
