using System.Text.Json;
using Solnevik.Desktop;
using Solnevik.Payment;
using Xunit;

namespace Solnevik.Tests;

public class DesktopPaymentTests
{
    private readonly PaymentTests.FakeTerminal terminal = new();

    private PaymentTerminalManager Manager(PaymentStore store) => new(store,
        c => new KaspiSmartPosAdapter(c, x => { store.SaveConnection(x); return Task.CompletedTask; }, terminal), (_, _) => Task.FromResult(true));

    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>A till store with its signing key and the terminal bound.</summary>
    private (PaymentStore Store, TerminalConnection Connection) Bound(string folder)
    {
        var store = new PaymentStore(folder);
        store.PublicKey();
        var connection = PaymentTests.Connection(terminal);
        store.SaveConnection(connection);
        return (store, connection);
    }

    /// <summary>Operations compare by their JSON, since the cheque is a dictionary.</summary>
    private static string Text(TerminalOperation operation) => JsonSerializer.Serialize(operation, PaymentJson.Options);

    [Fact]
    public async Task PaymentThroughTheTillJournalIsProvedAndRecovered()
    {
        using var folder = new TempFolder();
        var (store, connection) = Bound(folder.Path);

        var done = await Manager(store).Run(connection, PaymentTests.Payment());
        Assert.Equal("success", done.State);
        Assert.Equal(Text(done), Text(store.Read().Single()));

        // The journal is lost but the till's key is not: the page's proof restores the operation.
        var proof = Json(store.Proof(done));
        File.Delete(Path.Combine(folder.Path, "Payments", "journal.dpapi"));
        var fresh = new PaymentStore(folder.Path);
        fresh.Recover(proof, "shop1", "device1", "i1");
        Assert.Equal(Text(done), Text(fresh.Read().Single()));
    }

    [Fact]
    public async Task StoreRules()
    {
        using var folder = new TempFolder();
        var (store, connection) = Bound(folder.Path);
        store.SelectDefault(connection);
        var done = await Manager(store).Run(connection, PaymentTests.Payment());
        var proof = Json(store.Proof(done));

        // A proof for another shop, device or intent is refused, and so is one another key signed.
        Assert.Throws<InvalidDataException>(() => store.Recover(proof, "shop2", "device1", "i1"));
        Assert.Throws<InvalidDataException>(() => store.Recover(proof, "shop1", "device2", "i1"));
        Assert.Throws<InvalidDataException>(() => store.Recover(proof, "shop1", "device1", "i2"));
        using (var other = new TempFolder())
        {
            var stranger = new PaymentStore(other.Path);
            stranger.PublicKey();
            Assert.Throws<InvalidDataException>(() => stranger.Recover(proof, "shop1", "device1", "i1"));
        }
        // A final state is not downgraded by an older proof of the same intent.
        var waiting = Json(store.Proof(done with { State = "wait", Result = null }));
        store.Recover(waiting, "shop1", "device1", "i1");
        Assert.Equal("success", store.Read().Single().State);
        // A terminal already bound to one connection is refused for another.
        Assert.Throws<InvalidDataException>(() => store.SaveConnection(connection with { Id = "conn2" }));
        // The store reads back from disk.
        var reloaded = new PaymentStore(folder.Path);
        Assert.Equal("conn1", reloaded.Default("shop1", "device1"));
        Assert.Equal(connection.Id, reloaded.Connections("shop1", "device1").Single().Id);
        Assert.Equal(Text(done), Text(reloaded.Read().Single()));
    }
}
