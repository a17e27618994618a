using System.Text.Json.Nodes;
using System.Windows.Forms;
using Solnevik.Desktop;
using Solnevik.Scale;
using Xunit;

namespace Solnevik.Tests;

public class DesktopScaleTests
{
    private static WeightConnection Paired(string address = "192.168.1.87") =>
        new("shop1", "device1", address, "solnevik-bundled-rongta-v1", 2, DateTime.UtcNow.ToString("O"), "0A1B2C3D4E5F");

    private static WorkerResponse Weight(int grams) => new(true, "", [], null, grams);

    /// <summary>A page that asks for one weight per id in <paramref name="ids"/>, one after another.</summary>
    private static TestPage Weighing(params string[] ids)
    {
        var next = 0;
        var page = new TestPage();
        page.Answer = (method, _) => method switch
        {
            "weightContext" => DesktopTests.Till(),
            "weightRequest" => next < ids.Length ? new { id = ids[next], shopId = "shop1", deviceId = "device1" } : null,
            "completeWeightRequest" => Interlocked.Increment(ref next),
            _ => null,
        };
        return page;
    }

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
            switch (Interlocked.Increment(ref round))
            {
                case 1:
                    // The saved scale changes while it is read: the weight is not tied to the new settings.
                    WeightConnection.Save(folder.Path, Paired("192.168.1.88"));
                    return Weight(900);
                case 2:
                    // The page reloads while it is read: this weight is dropped, and the new page asks again.
                    window!.BeginInvoke(() => window.Browser.CoreWebView2.Navigate(page.Origin.ToString()));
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
        await Task.Delay(5000);
        Assert.Equal(1, offered);
        Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "Rongta", "Onboarding")));
    }
}
