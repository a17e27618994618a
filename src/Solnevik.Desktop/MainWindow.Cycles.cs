using System.Text.Json;
using Solnevik.Payment;
using Solnevik.Scale;

namespace Solnevik.Desktop;

internal sealed partial class MainWindow
{
    /// <summary>
    /// The background restore: a null shop or device means the page's current till. Returns null when no scale is
    /// paired there.
    /// </summary>
    private async Task<WeightConnection?> RecoverWeightSession(string? shop, string? device, bool refresh,
        bool readWeight, bool saveIdentity, CancellationToken token)
    {
        var owner = shop is not null && device is not null ? (shop, device) : await WeightContext(token);
        if (WeightConnection.ReadFor(options.DataDirectory, owner.Item1, owner.Item2) is null) return null;
        if (readWeight)
            await RestoreWeightContext(owner, token);
        else
        {
            await RestoreWeight(owner.Item1, owner.Item2, refresh, token);
            if (saveIdentity) restoredWeightContext = owner;
        }
        return WeightConnection.ReadFor(options.DataDirectory, owner.Item1, owner.Item2);
    }

    private IPaymentTerminalAdapter PaymentAdapter(TerminalConnection connection) =>
        new KaspiSmartPosAdapter(connection, changed =>
        {
            PaymentStore.SaveConnection(changed);
            return Task.CompletedTask;
        });

    /// <summary>The page's till for payments: {shopId, deviceId, canConfigure}.</summary>
    private async Task<JsonElement> PaymentContext(bool configure) =>
        await CallPage("paymentContext", new { configure }) is { ValueKind: JsonValueKind.Object } context
            ? context
            : throw new InvalidDataException("Войдите в кассу и обновите Solnevik.");

    private async Task PublishPaymentBindings(string shop, string device, string? id)
    {
        await CallPage("paymentBindings", new
        {
            shopId = shop,
            deviceId = device,
            defaultId = id,
            terminals = PaymentStore.Connections(shop, device).Select(c => new
            {
                c.Id, c.Model, c.Address, c.Identity.TerminalId, c.Identity.SerialNum, c.VerifiedAt
            }).ToArray()
        });
    }

    private async Task OpenPaymentTerminals(IWin32Window owner)
    {
        var context = await PaymentContext(false);
        var shop = context.GetProperty("shopId").GetString()!;
        var device = context.GetProperty("deviceId").GetString()!;
        var generation = pageGeneration;
        using var dialog = new Form { Text = "Solnevik · платёжные терминалы", StartPosition = FormStartPosition.CenterParent };
        WindowFit.Apply(dialog, new Size(680, 520), new Size(560, 420));
        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
        dialog.Controls.Add(body);
        var selected = PaymentStore.Default(shop, device);
        foreach (var connection in PaymentStore.Connections(shop, device))
        {
            body.Controls.Add(new Label
            {
                AutoSize = true,
                Text = $"{connection.Model} · {connection.Address} · № {connection.Identity.SerialNum}" +
                    (connection.Id == selected ? " · по умолчанию" : "")
            });
            AddAction(body, "Проверить связь", () => CheckTerminal(generation, shop, device, dialog, connection));
        }
        body.Controls.Add(new Label { AutoSize = true, Text = "IP-адрес терминала Kaspi в сети кассы" });
        var address = new TextBox { Width = 280, AccessibleName = "IP-адрес терминала" };
        body.Controls.Add(address);
        var model = new ComboBox { Width = 280, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Модель терминала" };
        model.Items.AddRange(["Kaspi POS", "Kaspi Smart POS"]);
        model.SelectedIndex = 0;
        body.Controls.Add(model);
        AddAction(body, "Подключить", () => ConnectTerminal(generation, shop, device, dialog, address, model));
        AddAction(body, "Закрыть", () => CloseDialog(dialog));
        // The payment cycle waits while terminals are configured.
        var wasOpen = menuOpen;
        menuOpen = true;
        try
        {
            dialog.ShowDialog(owner);
        }
        finally
        {
            menuOpen = wasOpen;
        }
    }

    private void InitializePayments()
    {
        paymentTimer.Tick += (_, _) =>
        {
            if (paymentCycle.IsCompleted && initialized && !notice.Visible && !menuOpen && !closing && !updating)
                paymentCycle = PollPayments();
        };
        paymentTimer.Start();
    }

    /// <summary>
    /// Takes the page's pending intent ({intent, proof?}) to the default terminal of its till and reports the
    /// operation and its signed proof back. The bindings are published again when the till or page changes.
    /// </summary>
    private async Task PollPayments()
    {
        string? intentId = null;
        var generation = pageGeneration;
        try
        {
            var context = await PaymentContext(false);
            var shop = context.GetProperty("shopId").GetString()!;
            var device = context.GetProperty("deviceId").GetString()!;
            var scope = shop + "|" + device;
            var selected = PaymentStore.Default(shop, device);
            if (paymentScope != scope || paymentGeneration != generation)
            {
                await PublishPaymentBindings(shop, device, selected);
                (paymentScope, paymentGeneration) = (scope, generation);
            }
            if (await CallPage("paymentIntent") is not { ValueKind: JsonValueKind.Object } request) return;
            var intent = request.GetProperty("intent").Deserialize<TerminalIntent>(PaymentJson.Options)!;
            intentId = intent.Id;
            if (request.TryGetProperty("proof", out var proof) && proof.ValueKind == JsonValueKind.Object)
                PaymentStore.Recover(proof, shop, device, intent.Id);
            var connection = PaymentStore.Connections(shop, device).FirstOrDefault(c => c.Id == selected)
                ?? throw new InvalidDataException("Подключите терминал Kaspi: меню Solnevik → «Платёжные терминалы».");
            var manager = new PaymentTerminalManager(PaymentStore, PaymentAdapter, async (operation, token) =>
                await CallPage("paymentClaim", new { intentId = operation.Intent.Id }, token) is { ValueKind: JsonValueKind.Object } claim
                && claim.GetProperty("ok").GetBoolean());
            var done = await manager.Run(connection, intent, scaleShutdown.Token);
            if (generation != pageGeneration) return;
            await CallPage("paymentState", new
            {
                intentId, done.State, done.ProcessId, done.Result, proof = PaymentStore.Proof(done)
            });
        }
        catch (Exception error)
        {
            if (intentId is null || generation != pageGeneration) return;
            try
            {
                var text = ClientLog.Message("payment", error, "Операция Kaspi не выполнена. Проверьте терминал и повторите.");
                await CallPage("paymentState", new { intentId, state = "error", message = text });
            }
            catch (Exception unreported)
            {
                ClientLog.Record("payment", unreported);
            }
        }
    }

    private void InitializeReceipts()
    {
        receiptTimer.Tick += (_, _) =>
        {
            if (receiptCycle.IsCompleted && initialized && !notice.Visible && !closing)
                receiptCycle = PollReceipts();
        };
        receiptTimer.Start();
    }

    /// <summary>
    /// Tells the page whether receipt copies are protected and saves the copy it asks for
    /// ({id, context, payload}) before its sale may finish.
    /// </summary>
    private async Task PollReceipts()
    {
        var generation = pageGeneration;
        try
        {
            var settings = ReceiptBackup.Settings(options);
            if (receiptStatusGeneration != generation)
            {
                await CallPage("receiptProtection", new { configured = settings is not null });
                receiptStatusGeneration = generation;
            }
            if (await CallPage("receiptCopyRequest") is not { ValueKind: JsonValueKind.Object } request) return;
            string? failure = null;
            try
            {
                if (settings is null) throw new InvalidDataException("Защита копий чеков не настроена.");
                await Task.Run(() => ReceiptBackup.SaveRequest(options, settings, request));
            }
            catch (Exception error)
            {
                failure = ClientLog.Message("receipt", error, "Копия чека не записана. Проверьте носитель копий.");
            }
            if (generation != pageGeneration) return;
            await CallPage("completeReceiptCopy", new
            {
                id = request.GetProperty("id").GetString(), ok = failure is null, message = failure
            });
        }
        catch (Exception error)
        {
            ClientLog.Record("receipt", error);
        }
    }
}
