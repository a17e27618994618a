/*
 * Reads a scale's weight for a shop and device and links Kaspi payment terminals to the checkout,
 * as members of the main window. ReadWeight refuses while products are being sent to the scales or
 * while the scale is unconfirmed. It then reads through a captured weight session, a one-shot
 * ScaleWorker run, or the test exchange hook when that is set. The terminal methods hold the
 * payment store lock while talking to the terminal, then make it the default and publish the
 * bindings. Any failure ends in a message box, and both methods stop early when the page
 * generation has moved on.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Solnevik.Payment;
using System.Text.Json.Nodes;
using Solnevik.Scale;
using Solnevik.Update;
using Microsoft.Web.WebView2.WinForms;

namespace Solnevik.Desktop;

internal sealed partial class MainWindow : Form
{
    private async Task<WorkerResponse> ReadWeight(
        string shop, string device, string capture, string id, CancellationToken activeToken)
    {
        // A scale upload cycle that has not finished blocks every weighing, test hook included.
        if (!scaleCycle.IsCompleted)
            throw new InvalidDataException("Идёт отправка товаров на весы. Дождитесь завершения и получите вес снова.");
        var connection = WeightConnection.ReadFor(options.DataDirectory, shop, device);
        if (connection?.CanWeigh != true)
            throw new InvalidDataException("Весы ещё не подтверждены на этой кассе. Владелец или мастер: меню Solnevik → «Оборудование», подтвердите показание.");
        // Outside tests, a read with no capture id, or whose session scope no longer matches,
        // first restores the connection. The connection RestoreWeight returns is used from here
        // on.
        if (weightTestExchange == null && (string.IsNullOrEmpty(capture) || !weightSession.Matches(WeightScope(shop, device, capture, connection))))
            connection = await RestoreWeight(shop, device, false, activeToken);
        var settings = new ScaleSettings(connection.ShopId, connection.Address, connection.DriverDirectory, false, false,
            0, 0, false, "", "", connection.HardwareAddress);
        WorkerResponse response;
        if (weightTestExchange != null)
            response = await weightTestExchange(settings).WaitAsync(activeToken);
        else if (!string.IsNullOrEmpty(capture))
            response = await weightSession.Read(
                options, settings, WeightScope(shop, device, capture, connection), id, activeToken);
        else
        {
            // Only reads with no capture reach this branch. The captured session is stopped before
            // the separate worker run.
            await weightSession.Stop();
            response = await ScaleWorker.Run(
                options, settings, "weight", null, null, activeToken);
        }
        // The weight check applies to all three read paths.
        ScaleWorker.RequireWeight(response);
        // The identity check against network discovery runs only for real reads that had no
        // capture id.
        if (weightTestExchange == null && string.IsNullOrEmpty(capture))
            await WeightReconnect.CheckIdentity(
                connection, (address, cancellation) => ScaleNetworkDiscovery.Identity(options, address, cancellation),
                activeToken);
        // Rereading the stored connection rejects a weight whose settings were replaced while the
        // read was awaited.
        if (WeightConnection.ReadFor(options.DataDirectory, shop, device) != connection)
            throw new InvalidDataException("Настройки весов изменились. Повторите взвешивание.");
        if (weightTestExchange == null)
        {
            // Test exchanges leave the restored context and the 30-second restore deadline
            // untouched.
            restoredWeightContext = (shop, device);
            nextWeightRestore = DateTime.UtcNow.AddSeconds(30);
        }
        return response;
    }

    private async Task RestoreWeightContext(
        (string Shop, string Device) owner, CancellationToken token)
    {
        await RestoreWeight(owner.Shop, owner.Device, true, token);
        // Cancellation is checked after the restore, so a cancelled call does not record the owner
        // as restored.
        token.ThrowIfCancellationRequested();
        restoredWeightContext = owner;
    }

    private static bool HasEvent(NativeEvent[] events, string id) =>
        events.Any(e => e.Id == id);

    private static Task CloseDialog(Form dialog)
    {
        dialog.Close();
        return Task.CompletedTask;
    }

    private async Task CheckTerminal(
        int generation, string shop, string device, Form dialog, TerminalConnection connection)
    {
        try
        {
            // A stale page generation throws here, so the catch below shows the generic failure
            // message and nothing is touched.
            if (generation != pageGeneration)
                throw new IOException();
            using (PaymentStore.Lock())
            using (var adapter = PaymentAdapter(connection))
            {
                // The status call gets no cancellation token, so only the adapter's own behaviour
                // can end it.
                await adapter.GetStatus(CancellationToken.None);
                PaymentStore.SelectDefault(connection);
                await PublishPaymentBindings(shop, device, connection.Id);
                MessageBox.Show(dialog, "Связь и серийный номер подтверждены. Терминал выбран по умолчанию.", "Kaspi");
            }
        }
        catch
        {
            MessageBox.Show(dialog, "Связь не подтверждена. Проверьте общую сеть, IP и настройку интеграции Kaspi. Оплата не запускалась.", "Kaspi");
        }
    }

    private async Task ConnectTerminal(
        int generation, string shop, string device, Form dialog, TextBox address, ComboBox model)
    {
        try
        {
            if (MessageBox.Show(dialog,
                    "Модель совпадает с устройством? Нажмите «Разрешить» на Kaspi после запроса. Денежная операция не запускается.",
                    "Подтвердить подключение", MessageBoxButtons.OKCancel) != DialogResult.OK)
                return;
            // The payment context must still belong to this shop and device and allow
            // configuration. Otherwise the IOException leads to the failure message.
            var context = await PaymentContext(true);
            if (generation != pageGeneration
                || context.GetProperty("shopId").GetString() != shop
                || context.GetProperty("deviceId").GetString() != device
                || !context.GetProperty("canConfigure").GetBoolean())
                throw new IOException();
            using (PaymentStore.Lock())
            {
                // An existing connection with the same trimmed address is reused. Otherwise a new
                // one gets a fresh GUID, empty identity and tokens, and the device id in its name.
                var connection = PaymentStore.Connections(shop, device).FirstOrDefault(c => c.Address == address.Text.Trim())
                    ?? new TerminalConnection(Guid.NewGuid().ToString(), shop, device, address.Text.Trim(),
                        "terminal.kaspipos.kz", model.Text, "Solnevik-" + device,
                        new TerminalIdentity("", "", ""), new TerminalTokens("", "", ""), null, "kaspi");
                using (var adapter = PaymentAdapter(connection))
                {
                    var connected = await adapter.Connect(connection, CancellationToken.None);
                    var bound = await CallPage("paymentBind", new
                    {
                        id = connected.Id,
                        deviceId = connected.DeviceId,
                        terminalId = connected.Identity.TerminalId,
                        serialNum = connected.Identity.SerialNum,
                        model = connected.Model,
                        address = connected.Address,
                        publicKey = PaymentStore.PublicKey(),
                    }, default);
                    // The page reply must be a JSON object with ok set to true. Anything else,
                    // including a missing ok property, lands in the catch.
                    if (bound is not { ValueKind: JsonValueKind.Object } result || !result.GetProperty("ok").GetBoolean())
                        throw new IOException();
                    // The terminal becomes the default only after the page accepted the binding.
                    PaymentStore.SelectDefault(connected);
                    await PublishPaymentBindings(shop, device, connected.Id);
                    MessageBox.Show(dialog, "Kaspi подключён. Связь проверена, денежные операции не выполнялись.", "Готово");
                    // The dialog closes only on this success path. A failure keeps it open behind
                    // the error message.
                    dialog.Close();
                }
            }
        }
        catch
        {
            // The catch takes every exception, so the user sees this one message whatever step
            // failed.
            MessageBox.Show(dialog, "Подключение не завершено. Проверьте IP, общую сеть, сертификат и разрешение на Kaspi. Прежние операции сохранены.", "Kaspi");
        }
    }
}
