/*
 * Tests the remote agent against a loopback HTTP server. Each test scripts replies through
 * Server.Answer, runs a fresh Agent with RunUntil until a condition holds, then inspects the
 * recorded requests, the results posted to /result, the executor's Ran list and the agent's state
 * folder. The constructor's default Answer accepts only the Token bearer, hands out one queued job
 * per poll, and stores result bodies by job id. TestExecutor replaces real operations and by
 * default returns text that contains the token, so the tests can check that it comes back masked
 * as "***".
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Solnevik.Remote;
using Xunit;

namespace Solnevik.Tests;

/// <summary>
/// The server, temp folder, HttpClient, job queue and result map belong to one test instance, and
/// Dispose releases them in that order.
/// </summary>
public class RemoteTests : IDisposable
{
    /// <summary>A loopback HTTP server in the test; Answer decides each reply from method, path, bearer and body.</summary>
    internal sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new();
        /// <summary>
        /// Every request is recorded before Answer runs, so a request whose answer throws still
        /// appears here. Path is the URL's absolute path and Bearer is the Authorization value
        /// without its scheme prefix.
        /// </summary>
        public readonly ConcurrentQueue<(string Path, string Bearer, JsonNode? Body)> Requests = new();
        /// <summary>
        /// The delegate is read again for every request, so a test that swaps it while an agent
        /// runs changes the very next reply.
        /// </summary>
        public Func<string, string, JsonNode?, (int Status, object Body)> Answer = (_, _, _) => (404, new { });
        public Uri Address { get; }

        public Server()
        {
            // HttpListener prefixes must end in "/", which the trailing slash of Address provides.
            Address = new Uri($"http://127.0.0.1:{TestEnvironment.FreePort()}/");
            listener.Prefixes.Add(Address.ToString());
            listener.Start();
            // GetContextAsync throws once Dispose closes the listener, and the catch then ends
            // this accept loop quietly.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    // Each request is served on its own, as a real server does: a request the agent cuts (the watch
                    // poll of a job that has ended) neither holds up nor, by failing, ends the serving of the next.
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        /// <summary>
        /// Any failure while reading, parsing or answering aborts the connection, so the client
        /// sees a broken transport rather than an HTTP status.
        /// </summary>
        private void Serve(HttpListenerContext context)
        {
            try
            {
                string text = new StreamReader(context.Request.InputStream).ReadToEnd();
                // With no Authorization header the bearer is empty, and the default Answer rejects
                // that with 401.
                string bearer = context.Request.Headers["Authorization"]?.Substring("Bearer ".Length) ?? "";
                // An empty body becomes null for Answer, while text that is not JSON throws and
                // the request is aborted.
                var body = text.Length == 0 ? null : JsonNode.Parse(text);
                Requests.Enqueue((context.Request.Url!.AbsolutePath, bearer, body));
                var (status, answer) = Answer(context.Request.Url.AbsolutePath, bearer, body);
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, Protocol.Json));
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { context.Response.Abort(); }
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Returns bytes unchanged, so AgentState can be built and its files read without any real
    /// protection step.
    /// </summary>
    internal sealed class PlainProtector : ISecretProtector
    {
        public byte[] Protect(byte[] data) => data;
        public byte[] Unprotect(byte[] data) => data;
    }

    /// <summary>Answers every operation with a document that mentions the token, or as Behave says.</summary>
    internal sealed class TestExecutor : IExecutor
    {
        /// <summary>
        /// Operation names in the order Run was called, added before Behave runs, so its Count
        /// already includes the current call.
        /// </summary>
        public readonly List<string> Ran = [];
        /// <summary>
        /// When null, Run returns the default document. When set, its task is returned as the
        /// operation's result.
        /// </summary>
        public Func<Operations.Checked, CancellationToken, Task<JsonNode?>>? Behave;
        public Task Maintain(CancellationToken token) => Task.CompletedTask;
        public Task<JsonObject> Inventory(CancellationToken token) => Task.FromResult(new JsonObject());
        public Task<JsonNode?> Run(Operations.Checked operation, CancellationToken token)
        {
            Ran.Add(operation.Op);
            // The default result embeds Token so that masking can be checked. The successful-job
            // test expects its note back as "token ***".
            return Behave?.Invoke(operation, token) ?? Task.FromResult<JsonNode?>(new JsonObject { ["note"] = "token " + Token, ["total"] = 8 });
        }
    }

    internal const string Token = "device-token-123";
    private readonly Server server = new();
    private readonly TempFolder folder = new();
    private readonly HttpClient http = new();
    private readonly AgentState state;
    private readonly TestExecutor executor = new();
    /// <summary>
    /// Job payloads, handed out one per poll by the default Answer.
    /// </summary>
    private readonly ConcurrentQueue<object> jobs = new();
    /// <summary>
    /// Posted result bodies, keyed by the job id taken from the result URL.
    /// </summary>
    private readonly ConcurrentDictionary<string, JsonNode?> results = new();

    public RemoteTests()
    {
        state = new AgentState(folder.Path, new PlainProtector());
        // The device record points at the loopback server, so the agent's API calls reach Answer.
        state.SaveDevice(new AgentState.Device("device1", Token, "business1", "shop1", "Shop", "Till", server.Address.ToString()));
        server.Answer = (path, bearer, body) =>
        {
            if (bearer != Token) return (401, new { error = new { code = "unauthorized", message = "no" } });
            if (path.EndsWith("/poll"))
                return (200, new { status = "active", serverTime = DateTimeOffset.UtcNow, inventoryDue = false, cancel = (bool?)null, job = body?["busy"] is null && jobs.TryDequeue(out var job) ? job : null });
            // For a path ending ".../job1/result", Split('/')[^2] yields "job1".
            if (path.EndsWith("/result")) { results[path.Split('/')[^2]] = body; return (200, new { ok = true }); }
            return (404, new { });
        };
    }

    public void Dispose() { server.Dispose(); http.Dispose(); folder.Dispose(); }

    /// <summary>
    /// A negative expiresInMinutes gives a job that has already expired when the agent receives it.
    /// </summary>
    private static object Job(string id, string op, string risk, int runSeconds = 30, double expiresInMinutes = 5) =>
        new { id, op, args = new { name = "Spooler" }, risk, expiresAt = DateTimeOffset.UtcNow.AddMinutes(expiresInMinutes), runSeconds, attempt = 1 };

    /// <summary>
    /// The 50 ms backoff and empty-poll pause keep the loop fast. The 30 s revoked pause keeps a
    /// revoked agent from polling again while the test looks at it.
    /// </summary>
    private Agent NewAgent() => new(uri => new RemoteApi(http, uri), state, executor, new LocalLog(Path.Combine(folder.Path, "agent.log")), new AgentIdentity("1.0.0", "Linux", "till-1"))
    {
        Backoff = [TimeSpan.FromMilliseconds(50)], QuickEmptyPause = TimeSpan.FromMilliseconds(50), RevokedPause = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Spins for up to 60 s. On failure the message carries the agent status, the ids of delivered
    /// results and the agent log. Cancelling and awaiting the run before returning stops the agent
    /// before the caller asserts, and each call starts a new Agent on the same saved state.
    /// </summary>
    private async Task<Agent> RunUntil(Func<Agent, bool> done)
    {
        var agent = NewAgent();
        using var stop = new CancellationTokenSource();
        var run = agent.Run(stop.Token);
        Assert.True(SpinWait.SpinUntil(() => done(agent), 60000), "the agent did not get there: " + agent.Status + " " + string.Join(",", results.Keys) + " " + File.ReadAllText(Path.Combine(folder.Path, "agent.log")));
        stop.Cancel();
        await run;
        return agent;
    }

    [Fact]
    public async Task PairedAgentRunsAPolledJobAndDeliversItsResult()
    {
        jobs.Enqueue(Job("job1", "system.memory", "read"));
        // Waiting also for an empty outbox ensures the agent has finished handling the result, not
        // merely sent it.
        await RunUntil(_ => results.ContainsKey("job1") && !state.Outbox().Any());
        Assert.Equal(["system.memory"], executor.Ran);
        var result = results["job1"]!;
        Assert.Equal("succeeded", result["state"]!.GetValue<string>());
        Assert.Equal("token ***", result["result"]!["note"]!.GetValue<string>());
        // Neither the delivered result nor the local log may contain the raw token.
        Assert.DoesNotContain(Token, File.ReadAllText(Path.Combine(folder.Path, "agent.log")));
        Assert.Empty(state.Outbox());
        var poll = server.Requests.First(r => r.Path.EndsWith("/poll")).Body!;
        // The poll body is expected to carry the version and machine name given to AgentIdentity
        // in NewAgent.
        Assert.Equal(("1.0.0", "till-1"), (poll["agentVersion"]!.GetValue<string>(), poll["machineName"]!.GetValue<string>()));
    }

    [Fact]
    public async Task JobsAreRefusedOrJudgedByTheirRisk()
    {
        // Declared risk "change" for an operation that only reads is expected to be refused
        // without ever reaching the executor. The expired and unknown jobs are expected the same
        // way, which is why Ran lists only three operations.
        jobs.Enqueue(Job("mismatch", "system.memory", "change"));
        jobs.Enqueue(Job("expired", "system.memory", "read", expiresInMinutes: -1));
        jobs.Enqueue(Job("unknown-op", "format.disk", "change"));
        // With runSeconds 1 and Behave waiting 10 s, both slow jobs are expected to time out. The
        // change job is reported "unknown" and the read job "failed".
        jobs.Enqueue(Job("slow-change", "service.restart", "change", runSeconds: 1));
        jobs.Enqueue(Job("slow-read", "service.status", "read", runSeconds: 1));
        jobs.Enqueue(Job("broken", "service.status", "read"));
        executor.Behave = async (operation, token) =>
        {
            // The first three jobs never run, so Ran.Count is 3 exactly on the third executed job,
            // "broken". Its message includes the token so the test can check that the error is
            // masked too.
            if (operation.Op == "service.status" && executor.Ran.Count == 3) throw new IOException("refused for " + Token);
            // The delay honours the token, so the agent's timeout ends it early.
            await Task.Delay(TimeSpan.FromSeconds(10), token);
            return null;
        };
        await RunUntil(_ => results.Count == 6);
        string State(string id) => results[id]!["state"]!.GetValue<string>();
        string Error(string id) => results[id]!["error"]!.GetValue<string>();
        Assert.Equal(["service.restart", "service.status", "service.status"], executor.Ran);
        Assert.Equal(("failed", "failed", "failed"), (State("mismatch"), State("expired"), State("unknown-op")));
        // Each refusal's error text is checked for a fragment of its expected reason.
        Assert.Contains("риска", Error("mismatch"));
        Assert.Contains("истёк", Error("expired"));
        Assert.Equal(("unknown", "failed"), (State("slow-change"), State("slow-read")));
        Assert.Equal(("failed", "IOException: refused for ***"), (State("broken"), Error("broken")));
    }

    [Fact]
    public async Task RefusedResultsLeaveTheOutboxAndARevokedDevicePauses()
    {
        // A finished result waits in the outbox before the agent starts, so the first thing it
        // delivers is "old".
        state.Finished("old", new ResultDto("succeeded", null, null));
        var answer = server.Answer;
        // The 409 result_exists reply is expected to drop "old" from the outbox after one attempt.
        // The 404 device_revoked reply on poll is expected to put the agent into its revoked
        // status.
        server.Answer = (path, bearer, body) => path.EndsWith("/result") ? (409, new { error = new { code = "result_exists", message = "x" } })
            : path.EndsWith("/poll") ? (404, new { error = new { code = "device_revoked", message = "revoked " + Token } }) : answer(path, bearer, body);
        var agent = await RunUntil(a => a.Status == "устройство отключено");
        Assert.Empty(state.Outbox());
        Assert.Single(server.Requests, r => r.Path.EndsWith("/old/result"));

        // A second agent on the same state meets 500s everywhere. Its status is expected to show
        // the server's message with the token masked.
        server.Answer = (path, _, _) => (500, new { error = new { code = "boom", message = "bad token " + Token } });
        agent = await RunUntil(a => a.Status.StartsWith("bad token"));
        Assert.Equal("bad token ***", agent.Status);
    }

    [Fact]
    public void InterruptedChangeJobsComeBackUnknownAndReadJobsVanish()
    {
        // Started records a job as in progress under the "started" folder. Both jobs stand for
        // ones interrupted by a stop.
        state.Started(new JobDto("change1", "service.restart", default, "change", DateTimeOffset.UtcNow, 30, 1));
        state.Started(new JobDto("read1", "system.memory", default, "read", DateTimeOffset.UtcNow, 30, 1));
        // Only the change job is returned and queued with state "unknown". The read job
        // disappears, and every started record is removed.
        Assert.Equal(["change1"], state.RecoverInterrupted());
        var (id, result) = Assert.Single(state.Outbox());
        Assert.Equal(("change1", "unknown"), (id, result.State));
        Assert.Empty(Directory.GetFiles(Path.Combine(folder.Path, "started")));
    }

    [Fact]
    public void OperationsDeriveTheirRiskAndRefuseTheRest()
    {
        // One argument object carries both a service name and an absolute path, so each operation
        // picks out the field it needs.
        var args = JsonDocument.Parse("""{"name":"Spooler","path":"/var/log/syslog"}""").RootElement;
        Assert.Equal("read", Operations.Check("service.status", args).Risk);
        Assert.Equal(("change", "Spooler"), (Operations.Check("service.stop", args).Risk, Operations.Check("service.stop", args).Name));
        Assert.Equal("read", Operations.Check("file.info", args).Risk);
        // A particular service name is refused for service.stop, as are missing arguments, a name
        // with a space and a relative path.
        Assert.Throws<OperationFailed>(() => Operations.Check("service.stop", JsonDocument.Parse("""{"name":"SolnevikRemote"}""").RootElement));
        Assert.Throws<OperationFailed>(() => Operations.Check("service.status", default));
        Assert.Throws<OperationFailed>(() => Operations.Check("service.status", JsonDocument.Parse("""{"name":"a b"}""").RootElement));
        Assert.Throws<OperationFailed>(() => Operations.Check("file.info", JsonDocument.Parse("""{"path":"relative.txt"}""").RootElement));
        int count = 0;
        // The token is expected to be masked in array strings, in property names and inside longer
        // values, which makes three replacements.
        var masked = Redactor.MaskJson(JsonNode.Parse($$"""{"a":["{{Token}}",1,{"{{Token}}":"x{{Token}}"}]}"""), Token, ref count);
        Assert.Equal("""{"a":["***",1,{"***":"x***"}]}""", masked!.ToJsonString());
        Assert.Equal(3, count);
    }

    [Fact]
    public async Task ServerAddressesAndPairingCodesAreChecked()
    {
        // CheckServer trims the text and drops the path. Plain http passes only for the loopback
        // address, and user info, a query, a missing scheme and other schemes are refused.
        Assert.Equal("https://shop.example/", RemoteApi.CheckServer(" https://shop.example/some/path ").ToString());
        Assert.Equal("http://127.0.0.1:8080/", RemoteApi.CheckServer("http://127.0.0.1:8080").ToString());
        foreach (var bad in new[] { "http://shop.example/", "https://user:pw@shop.example/", "https://shop.example/?a=1", "shop.example", "ftp://127.0.0.1/" })
            Assert.Throws<ArgumentException>(() => RemoteApi.CheckServer(bad));
        server.Answer = (_, bearer, _) => (200, new { deviceId = "d2", token = "t2", businessId = "b", shopId = "s", shopName = "Shop", name = "Till" });
        // The pairing code is trimmed and is expected to be sent as the bearer "srp1.abc".
        var paired = await new RemoteApi(http, server.Address).Pair(" abc ", new AgentIdentity("1.0.0", "Linux", "till-1"), default);
        Assert.Equal("t2", paired.Token);
        Assert.Equal("srp1.abc", server.Requests.Last().Bearer);
    }
}
