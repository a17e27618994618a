/*
 * Tests the receipt-copy and print paths end to end against a TestPage that answers the desktop's
 * calls by method name, each test in its own TempFolder. Protect prepares and enables a copy
 * target under that folder with a random 32-byte key. The first test has the page ask once for a
 * copy, then decrypts and reads the files that were saved. The second has the page ask once to
 * print and finds the document in the WebView2 Printer folder. The last calls ReceiptBackup
 * directly to check refusals, deduplication and the target marker.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Solnevik.Desktop;
using Xunit;

namespace Solnevik.Tests;

public class DesktopReceiptTests
{
    private const string Shop = "5f0c2f4e-9a3b-4c55-8d61-0a1b2c3d4e5f";
    private const string Device = "7a1d3e5f-2b4c-4d6e-8f10-1a2b3c4d5e6f";

    /// <summary>A page's copy request: one prior operation and the receipt prepared before its local commit.</summary>
    private static JsonElement Request(string shop = Shop, string device = Device, string receipt = "чек 1")
    {
        // The same shop and device pair goes into both the outer request and the payload, so
        // passing another device id makes the whole request name another till.
        var context = new { shopId = shop, deviceId = device };
        return JsonSerializer.SerializeToElement(new
        {
            id = "copy-1", context,
            payload = new
            {
                format = "solnevik-receipt-protection-v1", context,
                prior = new[] { new { command = new { occurredAt = "2026-12-14T10:00:00Z", kind = "sale" } } },
                prepared = new { command = new { occurredAt = "2026-12-14T10:01:00Z", kind = "sale" } },
                receipt
            }
        });
    }

    /// <summary>
    /// The copies end up under SolnevikReceipts/shop/device inside the folder given to Prepare,
    /// which is the path returned for the tests to list.
    /// </summary>
    private static (AppOptions Options, ReceiptBackupSettings Settings, byte[] Key, string Copies) Protect(TempFolder folder, Uri origin)
    {
        var options = AppOptions.ForTest(origin, Directory.CreateDirectory(Path.Combine(folder.Path, "data")).FullName);
        var copies = Directory.CreateDirectory(Path.Combine(folder.Path, ".local", "copies")).FullName;
        var key = RandomNumberGenerator.GetBytes(32);
        var settings = ReceiptBackup.Prepare(options, copies, Shop, Device, key);
        ReceiptBackup.Enable(options, settings);
        return (options, settings, key, Path.Combine(copies, "SolnevikReceipts", Shop, Device));
    }

    [Fact]
    public async Task PageCopyIsSavedEncryptedBeforeTheSaleFinishes()
    {
        using var folder = new TempFolder();
        var asked = 0;
        using var page = new TestPage();
        var (options, _, key, copies) = Protect(folder, page.Origin);
        // Interlocked.Exchange lets only the first copy request carry the payload, and every later
        // call gets null, so one request produces the files checked below.
        page.Answer = (method, _) => method == "receiptCopyRequest" && Interlocked.Exchange(ref asked, 1) == 0 ? Request() : null;
        var window = await DesktopTests.Start(UiThread.Shared, options);

        var done = await DesktopTests.Eventually(UiThread.Shared, () => page.Calls.FirstOrDefault(c => c.Method == "completeReceiptCopy").Input);
        Assert.True(done["ok"]!.GetValue<bool>());
        Assert.True(page.Calls.First(c => c.Method == "receiptProtection").Input!["configured"]!.GetValue<bool>());
        var records = Directory.GetFiles(copies).Select(file => JsonNode.Parse(ReceiptBackup.Decrypt(File.ReadAllBytes(file), key))!).ToArray();
        // One request gives two records: a review copy holding the prepared 10:01 operation with
        // its receipt, and a recovery record for the prior 10:00 operation.
        Assert.Equal(2, records.Length);
        // What "open copy" reads: the version, and for the review copy the prepared operation and the receipt.
        var review = records.Single(r => r["version"]!.GetValue<string>() == "solnevik-receipt-review-v1");
        Assert.Equal("чек 1", review["receipt"]!.GetValue<string>());
        Assert.Equal("2026-12-14T10:01:00Z", review["diagnostic"]!["command"]!["occurredAt"]!.GetValue<string>());
        Assert.Contains(records, r => r["version"]!.GetValue<string>() == "solnevik-next-recovery-v2"
            && r["occurredAt"]!.GetValue<string>() == "2026-12-14T10:00:00Z");
    }

    [Fact]
    public async Task PrintActionFromThePageReachesThePrinter()
    {
        using var folder = new TempFolder();
        var asked = 0;
        using var page = new TestPage();
        // Only the first nativeRequest asks to print, and later ones get an empty action.
        page.Answer = (method, _) => method == "nativeRequest"
            ? Interlocked.Exchange(ref asked, 1) == 0 ? new { action = "print", id = "p1", html = "<p>Чек 42</p>" } : new { action = "" }
            : null;
        var window = await DesktopTests.Start(UiThread.Shared, AppOptions.ForTest(page.Origin, folder.Path));

        var done = await DesktopTests.Eventually(UiThread.Shared, () => page.Calls.FirstOrDefault(c => c.Method == "completePrint").Input);
        Assert.True(done["ok"]!.GetValue<bool>());
        Assert.Equal("p1", done["id"]!.GetValue<string>());
        // PrintAsync writes each print as one HTML file in a Printer folder under the user-data
        // folder, which here is WebView2 inside the test's data folder.
        var printed = Directory.GetFiles(Path.Combine(folder.Path, "WebView2", "Printer"));
        Assert.Equal("<p>Чек 42</p>", File.ReadAllText(Assert.Single(printed)));
        // The page draws its own menu, so the native buttons hide.
        Assert.True(window.WebMenu);
        Assert.False(await UiThread.Shared.Run(() => window.MenuButton!.Visible));
    }

    [Fact]
    public void CopyRules()
    {
        using var folder = new TempFolder();
        var (options, settings, key, copies) = Protect(folder, new Uri("http://127.0.0.1:9/"));

        // A request for another till is refused.
        Assert.Throws<InvalidDataException>(() => ReceiptBackup.SaveRequest(options, settings, Request(device: Guid.NewGuid().ToString("D"))));
        // The same receipt saved twice is one file.
        var first = ReceiptBackup.Save(options, settings, "{\"receipt\":1}");
        // Saving identical content again returns the first result and writes no second file.
        Assert.Equal(first, ReceiptBackup.Save(options, settings, "{\"receipt\":1}"));
        Assert.Single(Directory.GetFiles(copies));
        // Another medium under the same path has another marker.
        File.WriteAllText(Path.Combine(settings.Folder, ".solnevik-receipts-target-v1"), Guid.NewGuid().ToString("D"));
        // The marker is changed after Prepare, so Save must check it on every call, not only when
        // the target is prepared.
        Assert.Throws<IOException>(() => ReceiptBackup.Save(options, settings, "{\"receipt\":2}"));
        // Outside Test mode a local folder is refused: only removable drives or other computers' shares.
        Assert.Throws<IOException>(() => ReceiptBackup.ValidateFolder(settings.Folder, options with { Test = false }));
    }
}
