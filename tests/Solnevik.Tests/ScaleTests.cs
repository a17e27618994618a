/*
 * Tests the scale side: catalogue preview and apply, the automatic queue, PV2 weight reading and
 * packet parsing, barcode profiles, the weight setup steps, reconnecting by hardware address,
 * keeping background work clear of weighing, routing and discovery. FakeScale stands in for the
 * transport. It keeps rows by LFCode, deep-clones on read and write so the code under test never
 * aliases stored rows, and logs reads, writes and backups in one list so call order can be
 * asserted. Item, Catalogue and Queue build fixtures, and Queue drives ScaleAutoQueue straight
 * against a FakeScale with an injectable clock.
 */
using System.IO;
using System.Net;
using System.Text.Json.Nodes;
using Solnevik.Scale;
using Xunit;

namespace Solnevik.Tests;

public class ScaleTests
{
    /// <summary>Scale rows by LFCode; records reads, writes by batch and backups in one log.</summary>
    internal sealed class FakeScale : IScaleTransport
    {
        /// <summary>
        /// Rows keyed by LFCode.
        /// </summary>
        public readonly Dictionary<int, JsonObject> Rows = [];
        /// <summary>
        /// Shared by reads, writes and the backup callback in the first test, so the assertions see
        /// their order.
        /// </summary>
        public readonly List<string> Log = [];
        public bool FailWrites;
        public List<JsonObject> Read() { Log.Add("read"); return [.. Rows.Values.Select(r => (JsonObject)r.DeepClone())]; }
        /// <summary>
        /// The batch is logged before FailWrites throws, so a failed write still shows in Log while
        /// leaving Rows untouched.
        /// </summary>
        public void Write(IReadOnlyList<JsonObject> items, int packet)
        {
            Log.Add($"write{packet}:{items.Count}");
            if (FailWrites) throw new IOException("link lost");
            foreach (var row in items) Rows[ScaleExchange.Number(row, "LFCode")] = (JsonObject)row.DeepClone();
        }
        public void Add(ScaleItem item, int label = 1) => Rows[item.LfCode] = ScaleExchange.NewRow(item, "2", label);
    }

    /// <summary>
    /// LF 0 gives an empty code, as for an item not yet on the scale. Otherwise the code is the LF
    /// number padded to six digits, so 4 gives "000004". Each call gets a fresh random id.
    /// </summary>
    internal static ScaleItem Item(int lf, string name, int price, string pending = "", int requested = 0) =>
        new(lf, lf == 0 ? "" : lf.ToString("000000"), name, price, Guid.NewGuid().ToString(), pending, "", requested);

    /// <summary>
    /// The first argument is the protocol, which is 2 here; the preview test switches it to 1 with
    /// a with expression.
    /// </summary>
    internal static ScaleCatalogue Catalogue(params ScaleItem[] items) => new(2, "shop1", "device1", "27", "2", items);

    [Fact]
    public void CatalogueIsPreviewedThenApprovedRowsAreWrittenAndVerified()
    {
        var scale = new FakeScale();
        // Rows LF 1, 4, 5 and 6 sit on the scale at 50000, and the catalogue raises them to 60000.
        ScaleItem[] changed = [.. new[] { 1, 4, 5, 6 }.Select(lf => Item(lf, "Apple " + lf, 50000))];
        foreach (var item in changed) scale.Add(item);
        var unchanged = Item(2, "Pear", 40000);
        scale.Add(unchanged);
        var recovered = Item(3, "Plum", 30000);
        scale.Add(recovered);
        // Setting PendingHashes to the hash of the row already on the scale imitates a write that
        // landed before it was confirmed. Preview is expected to mark it Recovered, not Changed.
        recovered = recovered with { PendingHashes = ScaleExchange.Hash(scale.Rows[3]) };
        // A new item that asks for LF 10 is expected to get LF 10 and code "000010".
        var fresh = Item(0, "Cherry", 90000, requested: 10);
        ScaleItem[] items = [.. changed.Select(i => i with { Price = 60000 }), unchanged, recovered, fresh];

        var preview = ScaleExchange.Preview(Catalogue(items), scale.Read(), 1);
        var byName = preview.ToDictionary(p => p.Item.Name);
        // Each changed row carries a 64-character expected hash and the scale's old price, 50000.
        Assert.All(changed, i => Assert.True(byName[i.Name].Changed && byName[i.Name].ExpectedHash.Length == 64 && byName[i.Name].PreviousPrice == 50000));
        Assert.True(!byName["Pear"].Changed && byName["Pear"].CanVerifyNewLabel && byName["Pear"].LabelId == 1);
        Assert.True(byName["Plum"].Recovered && !byName["Plum"].Changed && byName["Plum"].BeforeHash == recovered.PendingHashes);
        var created = byName["Cherry"];
        Assert.True(created.IsNew && created.NeedsBinding && created.Item.LfCode == 10 && created.Item.Code == "000010" && created.LabelId == 1);
        // For a new row the hash to reserve is the hash expected after writing.
        Assert.Equal(created.CreationHash, created.ExpectedHash);
        // Preview is deterministic, so the same catalogue and scale give an equal result.
        Assert.Equal(preview, ScaleExchange.Preview(Catalogue(items), scale.Read(), 1));

        // The page reserves the new row's hash; then the approved rows go out.
        items[^1] = created.Item with { PendingHashes = created.CreationHash };
        var catalogue = Catalogue(items);
        // Four price changes plus the new Cherry row make five approved rows, and Plum is left out
        // as Recovered.
        var approved = ScaleExchange.Preview(catalogue, scale.Read(), 1).Where(p => p.Changed && !p.Recovered).ToArray();
        Assert.Equal(5, approved.Length);
        Assert.DoesNotContain(approved, p => p.NeedsBinding);
        scale.Log.Clear();
        var result = ScaleExchange.Apply(scale, catalogue, approved, rows => { scale.Log.Add($"backup{rows.Count}"); }, 1);
        Assert.True(result.Ok, result.Message);
        Assert.Equal(5, result.Verified);
        // Apply reads, backs up all six scale rows, and writes the five rows as a batch of 4 then
        // a batch of 1. It then reads again to verify them.
        Assert.Equal(["read", "backup6", "write0:4", "write1:1", "read"], scale.Log);
        var ack = Assert.Single(result.Created!);
        Assert.Equal((10, "000010", created.CreationHash), (ack.LfCode, ack.Code, ack.CreationHash));
        Assert.Equal(60000, ScaleExchange.Number(scale.Rows[4], "UnitPrice"));
    }

    [Fact]
    public void PreviewReportsRowsThatCannotBeSent()
    {
        // Every catalogue row below is expected to carry a Problem.
        var scale = new FakeScale();
        scale.Add(Item(1, "Apple", 100));
        scale.Add(Item(2, "Pear", 100));
        // WeightUnit 1 on Pear's scale row is expected to be reported as a problem for Pear.
        scale.Rows[2]["WeightUnit"] = 1;
        // Apple's code differs from the scale row. Fig requests LF 1, which is taken. Kiwi claims
        // Apple's code. The last item has no name.
        var preview = ScaleExchange.Preview(Catalogue(
            Item(1, "Apple", 100) with { Code = "000009" },
            Item(2, "Pear", 100),
            Item(0, "Fig", 100, requested: 1),
            Item(0, "Kiwi", 100) with { Code = "000001" },
            Item(0, "", 100)), scale.Read(), 0);
        Assert.All(preview, p => Assert.NotEqual("", p.Problem));
        Assert.Contains("другим кодом", preview[0].Problem);
        Assert.Contains("не весовой", preview[1].Problem);
        Assert.Contains("PLU 1", preview[2].Problem);
        Assert.Contains("другому товару", preview[3].Problem);

        // Alone, Kiwi with code "000001" is expected to bind to the existing LF 1 row as a
        // changed, not new, item. That binding yields a non-null ExistingBindingRequest.
        var unbound = ScaleExchange.Preview(Catalogue(Item(0, "Kiwi", 200) with { Code = "000001" }), scale.Read(), 0).Single();
        Assert.True(unbound.NeedsBinding && !unbound.IsNew && unbound.Item.LfCode == 1 && unbound.Changed);
        Assert.NotNull(ScaleExchange.ExistingBindingRequest(Catalogue(), [unbound]));
        // With label argument 0, a new item's label is expected to be 1.
        Assert.Equal(1, ScaleExchange.Preview(Catalogue(Item(0, "Fig", 100)), scale.Read(), 0).Single().LabelId);

        // Protocol 1 matches the code the scale keeps without its leading zeros.
        var plum = Item(42, "Plum", 100);
        scale.Add(plum);
        Assert.Equal("", ScaleExchange.Preview(Catalogue(plum) with { Protocol = 1 }, scale.Read()).Single().Problem);
    }

    /// <summary>
    /// Preview and apply run directly on the fake with label 1. The last delegate is the clock, so
    /// a test can move time by reassigning a captured variable.
    /// </summary>
    private static ScaleAutoQueue Queue(string directory, FakeScale scale, Func<ScaleCatalogue> catalogue, Func<DateTimeOffset> clock) =>
        new(directory, "192.168.1.87", "shop1", 1, () => Task.FromResult(catalogue()),
            c => Task.FromResult(ScaleExchange.Preview(c, scale.Read(), 1)),
            (c, selected) => Task.FromResult(ScaleExchange.Apply(scale, c, selected, _ => { }, 1)),
            (_, _) => Task.CompletedTask, () => true, clock);

    [Fact]
    public async Task QueueHaltsForReviewWhenAnInterruptedWriteMatchesNeitherHash()
    {
        using var folder = new TempFolder();
        var scale = new FakeScale { FailWrites = true };
        var item = Item(1, "Apple", 50000);
        scale.Add(item);
        var now = DateTimeOffset.UtcNow;
        // The catalogue asks for 70000 while the scale holds 50000.
        var queue = Queue(folder.Path, scale, () => Catalogue(item with { Price = 70000 }), () => now);
        // The first write fails, so the entry stays queued and one failure is counted.
        await queue.Tick();
        Assert.Equal("queued", queue.State!.Entries[0].State);
        Assert.Equal(1, queue.State.Failures);

        // A third value, matching neither the old nor the new row hash, appears on the scale
        // before the retry.
        scale.Rows[1]["UnitPrice"] = 65000;
        scale.FailWrites = false;
        // Moving the clock an hour lets the next Tick retry. Finding neither hash, the queue halts
        // for review, marks the entry "error" and leaves 65000 in place.
        now = now.AddHours(1);
        await queue.Tick();
        Assert.True(queue.State.RequiresReview);
        Assert.Equal("error", queue.State.Entries[0].State);
        Assert.Equal(65000, ScaleExchange.Number(scale.Rows[1], "UnitPrice"));
    }

    [Fact]
    public async Task WeightIsReadFromAPv2ScaleUntilStable()
    {
        using var responder = new Pv2Responder();
        using (var session = new ScaleWeightSession(responder.EndPoint, IPAddress.Loopback))
            Assert.Equal(1250, ScaleWeight.Stable(session.ReadWeight));
        var probe = await ScaleDiscovery.ProbeDetailed(responder.EndPoint, default, IPAddress.Loopback);
        Assert.Equal(("reply", 1), (probe.Outcome, probe.Received));

        // After one garbled reply the session refuses further reads even once the responder
        // answers properly again, with a message naming its end.
        responder.Garbled = true;
        using var broken = new ScaleWeightSession(responder.EndPoint, IPAddress.Loopback);
        Assert.Throws<InvalidDataException>(() => broken.ReadWeight());
        responder.Garbled = false;
        Assert.Contains("завершён", Assert.Throws<InvalidDataException>(() => broken.ReadWeight()).Message);
    }

    [Fact]
    public void BarcodeProfilesAndPrintedIdentities()
    {
        // The two strings choose a profile: "27"/"2" gives six item digits, "17"/"27" gives five,
        // and other pairs are refused.
        Assert.Equal(6, ScaleBarcodeProfile.For("27", "2").ItemDigits);
        Assert.Equal(5, ScaleBarcodeProfile.For("17", "27").ItemDigits);
        Assert.Throws<InvalidDataException>(() => ScaleBarcodeProfile.For("17", "20"));
        Assert.Throws<InvalidDataException>(() => ScaleBarcodeProfile.For("07", "123"));
        var row = new JsonObject { ["BarCode"] = 7, ["Deptment"] = 3, ["Code"] = "42" };
        // With BarCode 7 the identity is the department padded to two digits followed by the code
        // padded to five, "03" and "00042".
        Assert.Equal("0300042", ScaleBarcodeProfile.PrintedIdentity(row));
        Assert.Equal("00042", ScaleBarcodeProfile.For("07", "03").CodeIn(row));
        // A profile for another department does not match the row and yields null.
        Assert.Null(ScaleBarcodeProfile.For("07", "04").CodeIn(row));
        // A BarCode that is not a number gives no identity.
        Assert.Null(ScaleBarcodeProfile.PrintedIdentity(new JsonObject { ["BarCode"] = "+7", ["Deptment"] = 3, ["Code"] = "42" }));
        // With BarCode 17 the department is not used and the expected prefix is "27".
        Assert.Equal("2700042", ScaleBarcodeProfile.PrintedIdentity(new JsonObject { ["BarCode"] = 17, ["Deptment"] = 99, ["Code"] = "42" }));
    }

    [Fact]
    public void WeightPacketsParseOrAreRefused()
    {
        Assert.Equal(1250, ScaleWeight.Parse(Pv2Responder.Packet("0001.250")));
        byte[] checksummed = new byte[265];
        // A comma decimal separator is expected to parse to the same 1250.
        Pv2Responder.Packet(new string(" 1,2500".PadLeft(8).ToArray())).CopyTo(checksummed, 0);
        System.Text.Encoding.ASCII.GetBytes("{Weight").CopyTo(checksummed, 7);
        // Bytes 263 and 264 hold the low and high bytes of the sum of the first 263 bytes. Bumping
        // the high byte then breaks the checksum, and the packet is refused.
        int sum = checksummed.Take(263).Sum(b => b);
        checksummed[263] = (byte)sum; checksummed[264] = (byte)(sum >> 8);
        Assert.Equal(1250, ScaleWeight.Parse(checksummed));
        checksummed[264]++;
        Assert.Throws<InvalidDataException>(() => ScaleWeight.Parse(checksummed));
        // Both of these readings are expected to be refused, as is a packet of 100 zero bytes.
        Assert.Throws<InvalidDataException>(() => ScaleWeight.Parse(Pv2Responder.Packet("0031.000")));
        Assert.Throws<InvalidDataException>(() => ScaleWeight.Parse(Pv2Responder.Packet("01.25000")));
        Assert.Throws<InvalidDataException>(() => ScaleWeight.Parse(new byte[100]));
    }

    [Fact]
    public void WeightSetupGoesThroughEachStepAndRefusesWrongReadings()
    {
        var setup = new WeightSetupProgress();
        // Connecting at weight 0 starts at the Zero step, where a non-zero pair is refused with a
        // message.
        setup.Connected(0);
        Assert.Equal(WeightSetupStep.Zero, setup.Step);
        Assert.Contains("обнулите", Assert.Throws<InvalidDataException>(() => setup.Compare(5, 5)).Message);
        setup.Compare(0, 0);
        // Two readings that differ are refused without recording LastWeight. A 50 reading after
        // zeroing is refused as well.
        Assert.Throws<InvalidDataException>(() => setup.Compare(500, 600));
        Assert.Null(setup.LastWeight);
        Assert.Throws<InvalidDataException>(() => setup.Compare(50, 50));
        setup.Compare(500, 500);
        // The next weight must differ from the one before, so 500 twice is refused. Acceptance
        // comes after the 700 and 200 readings, and any reading after that is refused.
        Assert.Contains("второе", Assert.Throws<InvalidDataException>(() => setup.Compare(500, 500)).Message);
        setup.Compare(700, 700);
        Assert.False(setup.Accepted);
        setup.Compare(200, 200);
        Assert.True(setup.Accepted);
        Assert.Throws<InvalidDataException>(() => setup.Compare(200, 200));
        // A connecting weight of 30001 is refused.
        Assert.Throws<InvalidDataException>(() => setup.Connected(30001));
    }

    [Fact]
    public async Task ReconnectFindsTheSavedScaleOnlyByItsHardwareAddress()
    {
        var saved = new WeightConnection("shop1", "device1", "192.168.1.87", "", 2, null, "0A1B2C3D4E5F");
        Func<CancellationToken, Task<string[]>> Discover(params string[] found) => _ => Task.FromResult(found);
        // An address with no known identity yields null.
        Func<string, CancellationToken, Task<string>> Identities(Dictionary<string, string> map) => (a, _) => Task.FromResult(map.TryGetValue(a, out var id) ? id : null!);
        // When the saved address still reports the saved hardware address, the same record object
        // is returned.
        Assert.Same(saved, await WeightReconnect.Resolve(saved, Identities(new() { ["192.168.1.87"] = "0A1B2C3D4E5F" }), Discover(), default));
        // The scale moved to .90. The .91 device reports a different hardware address, so only .90
        // is chosen.
        var moved = await WeightReconnect.Resolve(saved, Identities(new() { ["192.168.1.90"] = "0A1B2C3D4E5F", ["192.168.1.91"] = "0A1B2C3D4E60" }), Discover("192.168.1.90", "192.168.1.91"), default);
        Assert.Equal("192.168.1.90", moved.Address);
        // No matching device, or two devices with the same hardware address, is refused instead of
        // guessing.
        await Assert.ThrowsAsync<InvalidDataException>(() => WeightReconnect.Resolve(saved, Identities([]), Discover("192.168.1.90"), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => WeightReconnect.Resolve(saved,
            Identities(new() { ["192.168.1.90"] = "0A1B2C3D4E5F", ["192.168.1.91"] = "0A1B2C3D4E5F" }), Discover("192.168.1.90", "192.168.1.91"), default));
        // An endpoint the network cannot reach does not stop the search for the saved scale.
        var unreachable = await WeightReconnect.Resolve(saved, (a, _) => a switch
        {
            "192.168.1.90" => throw new ScaleNetworkException("routed-via-gateway", ""),
            _ => Identities(new() { ["192.168.1.91"] = "0A1B2C3D4E5F" })(a, default),
        }, Discover("192.168.1.90", "192.168.1.91"), default);
        Assert.Equal("192.168.1.91", unreachable.Address);
        // A device record without a hardware address carries no verification over.
        Assert.Equal(0, new ScaleDeviceConnection("shop1", "device1", "192.168.1.87", "", null).Apply(null).VerifiedVersion);
    }

    [Fact]
    public async Task LiveWeighingKeepsBackgroundWorkOut()
    {
        // While a Request is pending, background work is not started. The count reaches 1 only
        // after the weighing completes.
        var work = new WeightWorkCoordinator();
        var weighing = new TaskCompletionSource<int>();
        var request = work.Request(_ => weighing.Task, default);
        var started = 0;
        work.StartBackground(_ => { started++; return Task.CompletedTask; }, default, _ => { });
        Assert.Equal(0, started);
        weighing.SetResult(1250);
        Assert.Equal(1250, await request);
        work.StartBackground(_ => { started++; return Task.CompletedTask; }, default, _ => { });
        Assert.Equal(1, started);
    }

    [Fact]
    public void RouteNeedsAnOnLinkAddressOnTheAdapterWindowsChooses()
    {
        // Each network gives its address, prefix length and interface index. The Route delegate
        // reports the interface the system would use.
        ScaleNetwork[] networks = [new("192.168.1.10", 24, 7), new("10.0.0.5", 8, 9)];
        Assert.Equal(7, ScaleNetworkAccess.Route("192.168.1.87", networks, _ => 7).InterfaceIndex);
        string Code(string address, int chosen) => Assert.Throws<ScaleNetworkException>(() => ScaleNetworkAccess.Route(address, networks, _ => chosen)).Code;
        // Expected codes: the PC's own address, another subnet, the /24 broadcast address, a route
        // over the other interface, and an address outside every network.
        Assert.Equal("own-address", Code("192.168.1.10", 7));
        Assert.Equal("not-on-link", Code("192.168.2.87", 7));
        Assert.Equal("not-on-link", Code("192.168.1.255", 7));
        Assert.Equal("wrong-route", Code("192.168.1.87", 9));
        Assert.Equal("invalid-address", Code("8.8.8.8", 7));
    }

    [Fact]
    public async Task DiscoveryProbesEveryLocalHostAndReportsProgress()
    {
        // The network is listed twice so the test can check that each host is probed once: a /24
        // has 256 addresses less network, broadcast and own address, giving 253.
        ScaleNetwork[] networks = [new("192.168.1.10", 24), new("192.168.1.10", 24)];
        var reports = new List<(int Completed, int Total)>();
        var found = await ScaleDiscovery.Find(networks, default, (a, _) => Task.FromResult(a is "192.168.1.87" or "192.168.1.3"),
            new SyncProgress<(int, int)>(reports.Add));
        // Found addresses are expected in this order.
        Assert.Equal(["192.168.1.3", "192.168.1.87"], found);
        Assert.Equal((253, 253), reports.Last());
        // A /8 network is expected to yield 253 targets, the same count as a /24.
        Assert.Equal(256, ScaleDiscovery.Targets([new("10.1.2.3", 8)]).Length + 3);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ScaleDiscovery.Find(networks, cancelled.Token, (_, _) => Task.FromResult(false)));
    }
}

/// <summary>
/// Calls report synchronously, unlike Progress&lt;T&gt;, which posts to a captured context. The
/// lock serializes concurrent probe reports into a list that is not thread-safe.
/// </summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) { lock (this) report(value); }
}

/// <summary>
/// A unique folder per instance under the system temp path. Dispose deletes it recursively and
/// ignores only IOException, so a leftover folder never fails a test.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solnevik-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
