/*
 * Drives PaymentTerminalManager and the terminal adapter against an in-process fake terminal, with
 * no network. FakeTerminal is the HttpMessageHandler the adapter sends through. It issues numbered
 * tokens, rejects stale ones, records each call's path and answers payment, refund and status.
 * Journal keeps every operation state in memory and reads back the latest one per intent. xUnit
 * builds a new instance per test, so the call list, token counter and journal always start empty.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using Solnevik.Payment;
using Xunit;

namespace Solnevik.Tests;

public class PaymentTests
{
    /// <summary>Answers as the Kaspi terminal answers its v2 calls.</summary>
    internal sealed class FakeTerminal : HttpMessageHandler
    {
        public readonly List<string> Calls = [];
        public int Issued;
        /// <summary>
        /// Ten hours ahead as wall-clock time at UTC+5, in the terminal's date format.
        /// </summary>
        public string Expiry = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(5)).AddHours(10).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        public Func<string, string, object>? Status;
        public string Method = "card";
        public string ChequeTerminal = "T1";
        public long Paid;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Everything after /v2/ is the call name; query values are unescaped and keyed by
            // name.
            string path = request.RequestUri!.AbsolutePath.Substring("/v2/".Length);
            var query = request.RequestUri.Query.TrimStart('?').Split(['&'], StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            Calls.Add(path);
            string access = request.Headers.TryGetValues("accesstoken", out var values) ? values.Single() : "";
            // deviceinfo and status accept only the last token issued, access followed by Issued;
            // any other token gets 401, which the renewal test relies on.
            if (path is "deviceinfo" or "status" && access != $"access{Issued}") return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            object data = path switch
            {
                "register" or "revoke" => new { accessToken = $"access{++Issued}", refreshToken = $"refresh{Issued}", expirationDate = Expiry },
                "deviceinfo" => new { terminalId = "T1", serialNum = "S1", posNum = "P1" },
                "payment" => Start(long.Parse(query["amount"], CultureInfo.InvariantCulture), "p1"),
                "refund" => Start(-long.Parse(query["amount"], CultureInfo.InvariantCulture), "r" + Calls.Count),
                _ => (Status ?? Success)(path, query["processId"]),
            };
            // Yield makes the reply complete asynchronously, as a real request would.
            await Task.Yield();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(new { statusCode = 0, data }), Encoding.UTF8, "application/json") };
        }

        private object Start(long tenge, string processId) { Paid = tenge; return new { processId, status = "wait" }; }

        /// <summary>
        /// The cheque echoes ChequeTerminal, Method and the last Paid amount with spaces between
        /// thousands, so 1500 becomes "1 500 ₸". Tests change these fields to make the cheque
        /// disagree with the payment.
        /// </summary>
        public object Success(string path, string processId) => new
        {
            processId, status = "success", transactionId = "RRN1",
            chequeInfo = new Dictionary<string, string>
            {
                ["terminalId"] = ChequeTerminal, ["bin"] = "123", ["storeName"] = "Shop", ["city"] = "Almaty", ["address"] = "Abay 1",
                ["date"] = "2026-12-14", ["status"] = "success", ["method"] = Method, ["amount"] = Paid.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", " ") + " ₸",
                ["rrn"] = "RRN1", ["orderNumber"] = "RRN1", ["cardMask"] = "4400***1234", ["authorizationCode"] = "A1",
            },
        };
    }

    internal sealed class Journal : ITerminalJournal
    {
        public readonly List<TerminalOperation> Written = [];
        public IDisposable Lock() => new MemoryStream();
        /// <summary>
        /// Later writes for an intent supersede earlier ones, so Read gives each intent's current
        /// state while Written keeps the whole sequence.
        /// </summary>
        public IReadOnlyList<TerminalOperation> Read() => Written.GroupBy(o => o.Intent.Id).Select(g => g.Last()).ToList();
        public void Write(TerminalOperation operation) => Written.Add(operation);
    }

    /// <summary>
    /// The tokens are built from the current Issued, so they match what the fake accepts; with
    /// Issued at 0 the token is access0.
    /// </summary>
    internal static TerminalConnection Connection(FakeTerminal terminal) => new("conn1", "shop1", "device1", "192.168.1.50", "terminal.kaspipos.kz", "Kaspi Smart",
        "Solnevik-device1", new TerminalIdentity("T1", "S1", "P1"), new TerminalTokens($"access{terminal.Issued}", $"refresh{terminal.Issued}", terminal.Expiry));

    /// <summary>
    /// AmountMinor is in minor units; the default 150000 is 1500 tenge.
    /// </summary>
    internal static TerminalIntent Payment(string id = "i1", long amount = 150000) => new(id, "shop1", "device1", "user1", "sale1", "conn1", amount, "payment");

    private readonly FakeTerminal terminal = new();
    private readonly Journal journal = new();
    private readonly List<TerminalConnection> persisted = [];

    /// <summary>
    /// Adapters save renewed connections into persisted, and the confirmation delegate always
    /// returns true.
    /// </summary>
    private PaymentTerminalManager Manager() => new(journal, c => new KaspiSmartPosAdapter(c, x => { persisted.Add(x); return Task.CompletedTask; }, terminal), (_, _) => Task.FromResult(true));

    [Fact]
    public async Task PaymentGoesFromIntentToSuccess()
    {
        TerminalOperation done = await Manager().Run(Connection(terminal), Payment());
        Assert.Equal("success", done.State);
        // The intent is journalled as unknown first, then wait once payment starts, then success
        // after the status poll.
        Assert.Equal(["unknown", "wait", "success"], journal.Written.Select(o => o.State));
        Assert.Equal("p1", done.ProcessId);
        Assert.Equal(1500, terminal.Paid);
        Assert.Equal(["deviceinfo", "payment", "deviceinfo", "status"], terminal.Calls);
    }

    [Fact]
    public async Task RefundOfPartSucceedsAndTheRestIsBounded()
    {
        var manager = Manager();
        await manager.Run(Connection(terminal), Payment());
        // Refunds 500 of the 1500 paid under i1.
        TerminalIntent refund = Payment("i2", 50000) with { Kind = "refund", OriginalId = "i1" };
        TerminalOperation done = await manager.Run(Connection(terminal), refund);
        Assert.Equal("success", done.State);
        Assert.Equal(-500, terminal.Paid);
        // A further 1100 would bring refunds to 1600, more than the 1500 paid, so it is rejected
        // and i3 is journalled as fail.
        var over = await Assert.ThrowsAsync<InvalidDataException>(() => manager.Run(Connection(terminal), refund with { Id = "i3", AmountMinor = 110000 }));
        Assert.Contains("превышает", over.Message);
        Assert.Equal("fail", journal.Read().Single(o => o.Intent.Id == "i3").State);
    }

    [Fact]
    public async Task IntentRulesGuardTheJournal()
    {
        var manager = Manager();
        // 150050 does not divide by 100, unlike the 150000 that succeeds next.
        await Assert.ThrowsAsync<InvalidDataException>(() => manager.Run(Connection(terminal), Payment(amount: 150050)));
        await manager.Run(Connection(terminal), Payment());
        int calls = terminal.Calls.Count;
        // Running i1 again returns its recorded success without any terminal call.
        Assert.Equal("success", (await manager.Run(Connection(terminal), Payment())).State);
        Assert.Equal(calls, terminal.Calls.Count);
        // The same id with a different amount is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => manager.Run(Connection(terminal), Payment(amount: 160000)));

        // With every status poll answering wait, i2 stays in wait, and a new intent i3 is refused
        // while i2 is unfinished.
        terminal.Status = (_, id) => new { processId = id, status = "wait" };
        Assert.Equal("wait", (await manager.Run(Connection(terminal), Payment("i2"))).State);
        var second = await Assert.ThrowsAsync<InvalidDataException>(() => manager.Run(Connection(terminal), Payment("i3")));
        Assert.Contains("предыдущую", second.Message);
    }

    [Fact]
    public async Task StatusForAnotherProcessTerminalOrAmountEndsUnknown()
    {
        // Each case reruns intent i1 on the shared journal. A status for another process id, a
        // cheque from T2 instead of T1, and a cheque for 1600 against the 1500 asked all end
        // unknown; only the matching answer gives success.
        terminal.Status = (_, _) => new { processId = "other", status = "success" };
        Assert.Equal("unknown", (await Manager().Run(Connection(terminal), Payment("i1"))).State);
        terminal.Status = null;
        terminal.ChequeTerminal = "T2";
        Assert.Equal("unknown", (await Manager().Run(Connection(terminal), Payment("i1"))).State);
        terminal.ChequeTerminal = "T1";
        terminal.Status = (path, id) => { terminal.Paid = 1600; return terminal.Success(path, id); };
        Assert.Equal("unknown", (await Manager().Run(Connection(terminal), Payment("i1"))).State);
        terminal.Status = null;
        // Paid goes back to 1500 so the cheque matches the intent again.
        terminal.Paid = 1500;
        Assert.Equal("success", (await Manager().Run(Connection(terminal), Payment("i1"))).State);
    }

    [Fact]
    public async Task TokensAreRenewedNearExpiryAndAfterUnauthorized()
    {
        // Tokens that expire two minutes from now count as near expiry, so GetStatus first renews
        // them with revoke and persists access1.
        terminal.Expiry = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(5)).AddMinutes(2).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        TerminalConnection near = Connection(terminal);
        // Expiry returns to ten hours ahead so the renewed tokens are not near expiry themselves.
        terminal.Expiry = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(5)).AddHours(10).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        using (var adapter = new KaspiSmartPosAdapter(near, x => { persisted.Add(x); return Task.CompletedTask; }, terminal))
            Assert.Equal("T1", (await adapter.GetStatus(default)).TerminalId);
        Assert.Equal(["revoke", "deviceinfo"], terminal.Calls);
        Assert.Equal("access1", persisted.Last().Tokens.AccessToken);

        terminal.Calls.Clear();
        using (var adapter = new KaspiSmartPosAdapter(persisted.Last(), _ => Task.CompletedTask, terminal))
        {
            // Issued becomes 2, so the stored access1 is stale: deviceinfo gets 401, revoke issues
            // access3, and deviceinfo and status then succeed.
            terminal.Issued++;
            await adapter.GetPaymentStatus("p1", default);
        }
        Assert.Equal(["deviceinfo", "revoke", "deviceinfo", "status"], terminal.Calls);
    }
}
