/*
 * Drives the desktop's scale features on the shared UI thread. The scale is replaced by delegates
 * or ScaleTests.FakeScale, and the till page by a TestPage that answers by method name.
 * Page-driven tests start a MainWindow and wait for the completion call they expect. Dialog tests
 * open one dialog, find controls by text or AccessibleName with Control, press buttons with Click,
 * then read what WeightConnection or ScaleWorker saved. Each test has a fresh TempFolder, so no
 * pairing or setting carries over.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Solnevik.Desktop;
using Solnevik.Scale;
using Xunit;

namespace Solnevik.Tests;

public class DesktopScaleTests
{
    /// <summary>
    /// A pairing for shop1 and device1 stamped now. Only the address varies, so WeighingRules can
    /// change the saved scale by saving again with another address.
    /// </summary>
    private static WeightConnection Paired(string address = "192.168.1.87") =>
        new("shop1", "device1", address, "solnevik-bundled-rongta-v1", 2, DateTime.UtcNow.ToString("O"), "0A1B2C3D4E5F");

    /// <summary>
    /// A successful worker reply whose last field is the reading, which reaches the page unchanged
    /// as weightMilli (1250 in, 1250 out).
    /// </summary>
    private static WorkerResponse Weight(int grams) => new(true, "", [], null, grams);

    /// <summary>A page that asks for one weight per id in <paramref name="ids"/>, one after another.</summary>
    private static TestPage Weighing(params string[] ids)
    {
        var next = 0;
        var page = new TestPage();
        // next advances only when the desktop sends a completion, so ids are handed out in order
        // and requests stop after the last one.
        page.Answer = (method, _) => method switch
        {
            "weightContext" => DesktopTests.Till(),
            "weightRequest" => next < ids.Length ? new { id = ids[next], shopId = "shop1", deviceId = "device1" } : null,
            "completeWeightRequest" => Interlocked.Increment(ref next),
            _ => null,
        };
        return page;
    }

    /// <summary>
    /// Matches on the id so that one test can wait on each of several requests in turn.
    /// </summary>
    private static Task<JsonNode> Completed(TestPage page, string id) => DesktopTests.Eventually(UiThread.Shared,
        () => page.Calls.FirstOrDefault(c => c.Method == "completeWeightRequest" && c.Input!["id"]!.GetValue<string>() == id).Input);

    [Fact]
    public async Task PageWeightRequestIsAnsweredWithTheScaleWeight()
    {
        using var folder = new TempFolder();
        WeightConnection.Save(folder.Path, Paired());
        using var page = Weighing("w1");
        await DesktopTests.Start(UiThread.Shared, AppOptions.ForTest(page.Origin, folder.Path), _ => Task.FromResult(Weight(1250)));

        var done = await Completed(page, "w1");
        Assert.True(done["ok"]!.GetValue<bool>());
        Assert.Equal(1250, done["weightMilli"]!.GetValue<int>());
    }

    [Fact]
    public async Task WeighingRules()
    {
        using var folder = new TempFolder();
        WeightConnection.Save(folder.Path, Paired());
        using var page = Weighing("changed", "reloaded", "after");
        MainWindow? window = null;
        var round = 0;
        window = await DesktopTests.Start(UiThread.Shared, AppOptions.ForTest(page.Origin, folder.Path), async _ =>
        {
            // round counts readings across the test: 1 serves "changed", 2 serves "reloaded"
            // before the reload, 3 serves the re-asked "reloaded" (900), and 4 serves "after".
            switch (Interlocked.Increment(ref round))
            {
                case 1:
                    // The saved scale changes while it is read: the weight is not tied to the new settings.
                    WeightConnection.Save(folder.Path, Paired("192.168.1.88"));
                    return Weight(900);
                case 2:
                    // The page reloads while it is read: this weight is dropped, and the new page asks again.
                    window!.BeginInvoke(() => window.Browser.CoreWebView2.Navigate(page.Origin.ToString()));
                    // The delay keeps this reading in flight until the page has navigated, so its
                    // reply arrives after the reload.
                    await Task.Delay(1000);
                    return Weight(700);
                default:
                    return Weight(900);
            }
        });

        var changed = await Completed(page, "changed");
        Assert.False(changed["ok"]!.GetValue<bool>());
        Assert.Contains("изменились", changed["message"]!.GetValue<string>());
        var reloaded = await Completed(page, "reloaded");
        Assert.Equal(900, reloaded["weightMilli"]!.GetValue<int>());
        // The dropped 700-gram reading must not reach the page under any id.
        Assert.DoesNotContain(page.Calls, c => c.Method == "completeWeightRequest" && c.Input!["weightMilli"]?.GetValue<int>() == 700);
    }

    [Fact]
    public async Task EquipmentPromptIsOfferedOncePerTill()
    {
        using var folder = new TempFolder();
        using var page = new TestPage
        {
            Answer = (method, _) => method switch
            {
                "weightContext" => DesktopTests.Till(),
                "equipmentRequest" => new { shopId = "shop1", deviceId = "device1", idle = true },
                _ => null,
            }
        };
        var offered = 0;
        var options = AppOptions.ForTest(page.Origin, folder.Path);
        // MainWindow gets a factory for the equipment dialog, and this one counts each offer and
        // closes the dialog as soon as it is shown.
        var window = await UiThread.Shared.Run(() =>
        {
            var created = new MainWindow(options, context =>
            {
                Interlocked.Increment(ref offered);
                var dialog = new EquipmentConnectDialog(options, context, _ => Task.FromResult(Array.Empty<string>()));
                dialog.Shown += (_, _) => dialog.BeginInvoke(dialog.Close);
                return dialog;
            });
            created.Show();
            return created;
        });
        await DesktopTests.Eventually(UiThread.Shared, () => offered > 0 && !window.MenuOpen ? "" : null);
        // Once an offer has been made and MenuOpen is false, five more seconds give a repeated
        // offer time to appear while the page still reports idle.
        await Task.Delay(5000);
        Assert.Equal(1, offered);
        Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "Rongta", "Onboarding")));
    }

    /// <summary>
    /// Depth-first, in Controls order: a direct child that is a T and matches is returned,
    /// otherwise its children are searched. The first non-null result wins, and null comes back
    /// when nothing matches, despite the non-nullable type.
    /// </summary>
    internal static T Control<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && match(t) ? t : Control(c, match)).FirstOrDefault(c => c is not null)!;

    /// <summary>
    /// Runs on the shared UI thread that owns the controls, and the 0 is only a value for Run to
    /// return. A missing button makes Control return null, so PerformClick throws
    /// NullReferenceException.
    /// </summary>
    private static Task Click(Form dialog, string text) => UiThread.Shared.Run(() =>
    {
        Control<Button>(dialog, b => b.Text == text).PerformClick();
        return 0;
    });

    [Fact]
    public async Task EquipmentDialogPairsTheScaleAfterAConfirmedReading()
    {
        using var folder = new TempFolder();
        var options = AppOptions.ForTest(new Uri("http://127.0.0.1:9/"), folder.Path);
        var dialog = await UiThread.Shared.Run(() =>
        {
            // Every delegate answers at once with fixed values, and the address, the hardware
            // address and the 1250 reading are what the dialog shows and saves.
            var created = new EquipmentConnectDialog(options, () => Task.FromResult(("shop1", "device1")),
                _ => Task.FromResult(new[] { "192.168.1.87" }), (_, _) => Task.FromResult("0A1B2C3D4E5F"), (_, _) => Task.FromResult(1250));
            created.Show();
            return created;
        });
        await DesktopTests.Eventually(UiThread.Shared, () => Control<Button>(dialog, b => b.Text == "Да, столько же").Visible ? "" : null);
        // Replacing the comma makes the check hold whatever decimal separator the culture uses.
        Assert.Equal("1.250 кг", await UiThread.Shared.Run(() => Control<Label>(dialog, l => l.AccessibleName == "Полученный вес").Text.Replace(',', '.')));
        await Click(dialog, "Да, столько же");
        await DesktopTests.Eventually(UiThread.Shared, () => Control<Label>(dialog, l => l.AccessibleName == "Шаг подключения").Text == "Весы подключены" ? "" : null);

        var saved = WeightConnection.ReadFor(folder.Path, "shop1", "device1")!;
        Assert.Equal((2, "192.168.1.87", "0A1B2C3D4E5F"), (saved.VerifiedVersion, saved.Address, saved.HardwareAddress));
        await UiThread.Shared.Run(() => { dialog.Close(); return 0; });
    }

    [Fact]
    public async Task WeightSetupGoesFromConnectionToReady()
    {
        using var folder = new TempFolder();
        var options = AppOptions.ForTest(new Uri("http://127.0.0.1:9/"), folder.Path);
        // Steps 3 to 6 compare 0, 500, 750 and 400, and the queue holds one more 0 ahead of them;
        // a reading beyond the fifth makes Dequeue throw.
        var weights = new Queue<int>([0, 0, 500, 750, 400]);
        var dialog = await UiThread.Shared.Run(() =>
        {
            var created = new WeightSetupDialog(options, () => Task.FromResult(("shop1", "device1")),
                _ => Task.FromResult(Weight(weights.Dequeue())), _ => Task.FromResult(new[] { "192.168.1.87" }), (_, _) => Task.FromResult("0A1B2C3D4E5F"));
            created.Show();
            return created;
        });
        // Types the display weight, presses the button, then waits until Найти весы is enabled
        // again and some label starts with the given step number, found through the null that
        // Control gives on no match.
        async Task Step(string button, string expected, string instruction)
        {
            await UiThread.Shared.Run(() => { Control<TextBox>(dialog, t => t.AccessibleName == "Вес на дисплее, кг").Text = expected; return 0; });
            await Click(dialog, button);
            await DesktopTests.Eventually(UiThread.Shared, () => Control<Button>(dialog, b => b.Text == "Найти весы").Enabled
                && Control<Label>(dialog, l => l.Text.StartsWith(instruction)) is not null ? "" : null);
        }
        await DesktopTests.Eventually(UiThread.Shared, () => Control<Button>(dialog, b => b.Text == "Найти весы").Enabled ? "" : null);
        await Step("Найти весы", "", "1.");
        await Step("Проверить связь", "", "2.");
        await Step("Сравнить с дисплеем", "0,000", "3.");
        await Step("Сравнить с дисплеем", "0,500", "4.");
        await Step("Сравнить с дисплеем", "0,750", "5.");
        await Step("Сравнить с дисплеем", "0,400", "6.");
        await Click(dialog, "Сохранить подключение");
        // The dialog may be disposed or only hidden, and either ends the wait.
        await DesktopTests.Eventually(UiThread.Shared, () => dialog.IsDisposed || !dialog.Visible ? "" : null);

        var saved = WeightConnection.ReadFor(folder.Path, "shop1", "device1")!;
        // The setup dialog saves version 1, where the equipment dialog above saves 2.
        Assert.Equal((1, "192.168.1.87"), (saved.VerifiedVersion, saved.Address));
    }

    [Fact]
    public async Task QueueSendsAChangedPriceAndReportsItToThePage()
    {
        using var folder = new TempFolder();
        // The scale holds the apple at 50000 while the page's catalogue has 70000, so the
        // automatic exchange must send the new price.
        var scale = new ScaleTests.FakeScale();
        var item = ScaleTests.Item(1, "Apple", 50000);
        scale.Add(item);
        using var page = new TestPage
        {
            Answer = (method, _) => method switch
            {
                "weightContext" => DesktopTests.Till(),
                "scaleCatalogueV2" => new { ok = true, catalogue = ScaleTests.Catalogue(item with { Price = 70000 }) },
                "reserveScaleItems" or "completeScaleCreations" or "reportScaleInventory" => new { ok = true },
                _ => null,
            }
        };
        var options = AppOptions.ForTest(page.Origin, folder.Path);
        ScaleWorker.SaveSettings(options, new ScaleSettings("shop1", "192.168.1.87", "solnevik-bundled-rongta-v1", true, true, 1, 1, true,
            "device1", "2", "0A1B2C3D4E5F"));
        var window = await UiThread.Shared.Run(() =>
        {
            // Preview compares the catalogue with the fake scale's rows, and any other action
            // applies the approved changes to them in memory.
            var created = new MainWindow(options, scaleTestExchange: (_, action, catalogue, approved) => Task.FromResult(action == "preview"
                ? new WorkerResponse(true, "", ScaleExchange.Preview(catalogue, scale.Read(), 1), null)
                : new WorkerResponse(true, "", [], ScaleExchange.Apply(scale, catalogue, approved, _ => { }, 1))));
            created.Show();
            return created;
        });

        // Waits for a page call that is marked automatic and lists a synced entry, which is the
        // report of the queued exchange.
        var report = await DesktopTests.Eventually(UiThread.Shared, () => page.Calls.Select(c => c.Input).FirstOrDefault(input =>
            input?["automatic"]?.GetValue<bool>() == true && input["entries"]!.AsArray().Any(e => e!["state"]!.GetValue<string>() == "synced")));
        Assert.Equal(70000, report["entries"]![0]!["price"]!.GetValue<int>());
        Assert.Equal(70000, ScaleExchange.Number(scale.Rows[1], "UnitPrice"));
        Assert.StartsWith("Весы:", window.ScaleStatusText);
    }

    [Fact]
    public async Task CatalogueDialogSendsANewItemAndSavesTheLabelCheck()
    {
        using var folder = new TempFolder();
        var options = AppOptions.ForTest(new Uri("http://127.0.0.1:9/"), folder.Path);
        var scale = new ScaleTests.FakeScale();
        var apple = ScaleTests.Item(1, "Apple", 50000);
        scale.Add(apple);
        // Only the apple is on the scale and the pear exists only in the catalogue, so the pear is
        // the item to send.
        var pear = ScaleTests.Item(0, "Pear", 60000);
        var catalogue = ScaleTests.Catalogue(apple, pear);
        var written = new List<string>();
        // The page keeps what the dialog reserves and completes, as the till page does.
        Task Write(string method, object input)
        {
            written.Add(method);
            var body = System.Text.Json.JsonSerializer.SerializeToNode(input, ScaleExchange.Json)!;
            foreach (var item in body["items"]?.AsArray() ?? [])
                catalogue = catalogue with
                {
                    Items = [.. catalogue.Items.Select(i => i.ProductId != item!["productId"]!.GetValue<string>() ? i : i with
                    {
                        LfCode = item["lfCode"]!.GetValue<int>(), Code = item["code"]!.GetValue<string>(),
                        PendingHashes = method == "reserveScaleItems" ? item["creationHash"]!.GetValue<string>() : "",
                    })]
                };
            return Task.CompletedTask;
        }
        var dialog = await UiThread.Shared.Run(() =>
        {
            var created = new ScaleDialog(() => Task.FromResult(catalogue), options,
                (action, current, approved) => Task.FromResult(action == "preview"
                    ? new WorkerResponse(true, "", ScaleExchange.Preview(current, scale.Read(), 0), null)
                    : new WorkerResponse(true, "", [], ScaleExchange.Apply(scale, current, approved!, _ => { }, 0))),
                Write, identity: (_, _) => Task.FromResult("0A1B2C3D4E5F"));
            created.Show();
            return created;
        });
        // The dialog is idle when Прочитать весы is enabled, and each action waits for this before
        // the next begins.
        Task Idle() => DesktopTests.Eventually(UiThread.Shared, () => Control<Button>(dialog, b => b.Text == "Прочитать весы").Enabled ? "" : null);
        await Idle();
        await UiThread.Shared.Run(() => { Control<TextBox>(dialog, t => t.AccessibleName == "IP-адрес весов").Text = "192.168.1.87"; return 0; });
        await Click(dialog, "Прочитать весы");
        await Idle();
        await Click(dialog, "Отправить выбранные");
        await Idle();
        // Sending the pear calls exactly these two page methods, in this order.
        Assert.Equal(["reserveScaleItems", "completeScaleCreations"], written);
        Assert.Contains(scale.Rows.Values, row => row["PluName"]?.ToString() == "Pear");

        await Click(dialog, "3. Проверить этикетку");
        var label = (ScaleLabelDialog)await DesktopTests.Eventually(UiThread.Shared,
            () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is ScaleLabelDialog));
        await UiThread.Shared.Run(() =>
        {
            label.NameMatches.Checked = true;
            label.Barcode.Text = "2000010012345";
            Control<Button>(label, b => b.Text == "Проверить этикетку").PerformClick();
            return 0;
        });
        // Waits for the saved settings to show the new label as checked before the other saved
        // values are compared once.
        await DesktopTests.Eventually(UiThread.Shared, () => ScaleWorker.Settings(options) is { NewLabelChecked: true } saved ? saved : null);
        var settings = ScaleWorker.Settings(options)!;
        Assert.Equal((true, 1, "0A1B2C3D4E5F"), (settings.LabelChecked, settings.AcceptedNewLabelId, settings.HardwareAddress));
        Assert.Equal("checkScaleSetupLabel", written.Last());
    }
}
