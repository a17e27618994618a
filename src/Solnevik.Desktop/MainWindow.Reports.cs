/*
 * Sends scale queue state and native diagnostics to the page through CallPage, and keeps a small
 * error log on disk. Automatic scale reports are throttled by nextScaleReport and sent only when
 * the auto-scale settings match the page's shop and device. Diagnostics combine the page's context
 * with the stored scale verification, the scale settings and the queue state, then acknowledge the
 * journal events the page accepted. ClientLog records exception types in a size-capped file and
 * chooses between an exception's message and a fallback text.
 */
using System.Text.Json;
using Solnevik.Scale;
using Solnevik.Payment;
using Microsoft.Web.WebView2.WinForms;
using Solnevik.Update;

namespace Solnevik.Desktop;

internal sealed partial class MainWindow : Form
{
    private async System.Threading.Tasks.Task ReportScaleDeliveryAsync(bool automatic)
    {
        if (automatic && DateTime.UtcNow < nextScaleReport) return;
        // The 30-second delay is set only for manual calls, or for automatic ones once initialized
        // and with the notice hidden; otherwise the next automatic call may try again at once.
        if (!automatic || (initialized && !notice.Visible)) nextScaleReport = DateTime.UtcNow.AddSeconds(30);
        try
        {
            var context = await WeightContext();
            // An automatic report is dropped when the auto settings are missing or belong to
            // another shop or device.
            if (automatic && (autoSettings?.ShopId != context.ShopId || autoSettings.AutoDeviceId != context.DeviceId)) return;
            // Manual reports always send an empty entry list.
            var queue = automatic ? (scaleQueue?.State?.Entries ?? Array.Empty<Solnevik.Scale.ScaleQueueEntry>()) : Array.Empty<Solnevik.Scale.ScaleQueueEntry>();
            var untrusted = automatic && scaleQueue?.State?.RequiresReview == true;
            _ = await CallPage("reportScaleDelivery", new { context.ShopId, context.DeviceId, automatic, untrusted, entries = queue.Select(e => new { e.Item.ProductId, e.Item.Name, e.Item.Price, e.Item.Code, e.Item.LfCode, state = e.State, verifiedAt = e.VerifiedAt }).ToArray() });
        }
        catch { }
    }
    private async System.Threading.Tasks.Task ReportNativeDiagnosticsAsync()
    {
        try
        {
            var value = await CallPage("diagnosticContext");
            if (value is not { ValueKind: JsonValueKind.Object }) return;
            var shop = value.Value.GetProperty("shopId").GetString();
            var device = value.Value.GetProperty("deviceId").GetString();
            var verified = WeightConnection.ReadFor(options.DataDirectory, shop, device);
            var settings = ScaleWorker.Settings(options);
            // The stored verification counts only when it has VerifiedVersion 1 and the same shop
            // and device.
            var sameShop = verified is not null && verified.ShopId == shop && verified.DeviceId == device && verified.VerifiedVersion == 1;
            var sameSettings = settings?.ShopId == shop && settings?.AutoDeviceId == device;
            // Queue state is used only when the settings match and the queue and page generations
            // agree, so a stale queue is not reported.
            var lifecycle = sameSettings && autoSettings == settings && queueGeneration == pageGeneration ? scaleQueue?.State : null;
            var events = NativeJournal.Batch();
            var accepted = await CallPage("nativeDiagnostics", new
            {
                context = value.Value,
                native = new
                {
                    client = ClientVersion,
                    scaleVerified = sameShop,
                    lastVerified = sameShop ? verified?.VerifiedAt : null,
                    autoScale = sameSettings && settings!.LabelChecked && settings.NewLabelChecked,
                    handoff = sameSettings && settings!.AutoSync,
                    backlog = lifecycle?.Entries.Count(e => e.State != "synced"),
                    reviewGap = lifecycle?.RequiresReview,
                    hardwareCheckedAt = lifecycle?.Entries.Where(e => e.VerifiedAt is not null).Max(e => e.VerifiedAt)?.UtcDateTime.ToString("O")
                },
                events
            });
            // Only IDs that were in the sent batch are acknowledged, so IDs the page invents are
            // ignored.
            if (accepted is { ValueKind: JsonValueKind.Object } reply && reply.TryGetProperty("accepted", out var ids))
                NativeJournal.Acknowledge(ids.EnumerateArray().Select(x => x.GetString()!).Where(id => events.Any(e => e.Id == id)));
        }
        catch { }
    }
}
internal static class ClientLog
{
    private static readonly object gate = new();
    internal static string? Directory { get; set; }
    internal static void Record(string stage, Exception error, string? directory = null)
    {
        // With no directory given and none set, nothing is logged.
        directory ??= Directory;
        if (directory is null) return;
        try
        {
            lock (gate)
            {
                var folder = Path.Combine(directory, "Diagnostics"); System.IO.Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, "client-errors.log");
                // Once the file passes 64000 bytes, it is cut to its last 100 lines before the new
                // line is appended.
                if (File.Exists(file) && new FileInfo(file).Length > 64000) File.WriteAllLines(file, File.ReadAllLines(file).TakeLast(100));
                // Only the exception type and HResult are written, never the message.
                File.AppendAllText(file, DateTime.UtcNow.ToString("O") + " " + stage + " " + error.GetType().FullName + " 0x" + error.HResult.ToString("X8") + Environment.NewLine);
            }
        }
        catch { }
    }
    internal static string Message(string stage, Exception error, string fallback)
    {
        Record(stage, error);
        // The message is shown only when it contains Cyrillic letters; otherwise the caller's
        // fallback is returned.
        return IsRussian(error.Message) ? error.Message : fallback;
    }
    /// <summary>
    /// The range covers the basic Cyrillic letters, and the two extra characters are Ё and ё, which
    /// lie outside it.
    /// </summary>
    internal static bool IsRussian(string? text) => text?.Any(c => c is >= 'А' and <= 'я' or '\u0401' or '\u0451') == true;
}
