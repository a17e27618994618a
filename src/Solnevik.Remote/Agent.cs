/*
 * Runs a device agent against a remote server until the stop token fires. Each pass of the loop
 * does several things in order. It reloads the device record from AgentState and pauses if the
 * device is unpaired, revoked or disabled. Otherwise it runs one Step: flush queued results, poll,
 * then run a job, send inventory or idle. A background task calls the executor's Maintain every 5
 * seconds for the agent's whole lifetime. Jobs are checked, time-limited, watched for server-side
 * cancellation and recorded through AgentState, whose outbox Flush empties on the next contact.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solnevik.Remote;

public sealed class Agent
{
    private Func<Uri,RemoteApi> apiFactory;
    private AgentState agentState;
    private IExecutor jobExecutor;
    private LocalLog localLog;
    private AgentIdentity agentIdentity; private readonly System.TimeProvider time;
    /// <summary>
    /// Starts at MinValue so the first inventory request is honoured at once; afterwards an attempt
    /// is made at most once per hour, whether or not it succeeded.
    /// </summary>
    private System.DateTimeOffset lastInventoryTry;
    public Agent(Func<Uri,RemoteApi> apiFor, AgentState state, IExecutor executor, LocalLog log, AgentIdentity identity, System.TimeProvider clock = null) { apiFactory = apiFor; agentState = state; jobExecutor = executor; localLog = log; agentIdentity = identity; time = clock ?? System.TimeProvider.System; Status = "starting"; lastInventoryTry = System.DateTimeOffset.MinValue; Backoff = new[]{System.TimeSpan.FromSeconds(2), System.TimeSpan.FromSeconds(5), System.TimeSpan.FromSeconds(10), System.TimeSpan.FromSeconds(30), System.TimeSpan.FromSeconds(60)}; NotPairedPause = System.TimeSpan.FromSeconds(30); RevokedPause = System.TimeSpan.FromHours(6); QuickEmptyAnswer = System.TimeSpan.FromSeconds(2); QuickEmptyPause = System.TimeSpan.FromSeconds(10);}
    public string Status { get; private set; }
    public DateTimeOffset? LastContact { get; private set; }
    /// <summary>
    /// Delays indexed by the consecutive-failure count, with the last entry repeating for every
    /// further failure.
    /// </summary>
    public TimeSpan[] Backoff { get; init; }
    public TimeSpan NotPairedPause { get; init; }
    public TimeSpan RevokedPause { get; init; }
    public TimeSpan QuickEmptyAnswer { get; init; }
    public TimeSpan QuickEmptyPause { get; init; }
    public async Task Run(CancellationToken stop)
    {
        int failures = 0;
        // Linked to stop, so maintenance ends either on shutdown or when the finally block cancels
        // it, even if the loop exits by exception.
        var maintenance = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var host = Task.Run(async () =>
        {
            while (!maintenance.IsCancellationRequested)
            {
                try { await jobExecutor.Maintain(maintenance.Token); }
                catch (OperationCanceledException) when (maintenance.IsCancellationRequested) { break; }
                catch (Exception error) { localLog.Write("maintain.error", error.Message); }
                try { await Task.Delay(TimeSpan.FromSeconds(5), time, maintenance.Token); }
                catch (OperationCanceledException) { break; }
            }
        }, maintenance.Token);
        try
        {
        while (!stop.IsCancellationRequested)
        {
            var device = agentState.LoadDevice();
            // The device is reloaded on every pass, so pairing, revocation or re-enabling written
            // to AgentState takes effect within one pause.
            if (device == null) { Status = "не привязано"; await Pause(NotPairedPause, stop); continue; }
            if (device.State is "revoked" or "disabled") { Status = device.State == "revoked" ? "устройство отключено" : "выключено"; await Pause(RevokedPause, stop); continue; }
            // Ends error pauses early once AgentState's DeviceChangedAt differs from the loaded
            // device's TokenRevokedAt.
            Func<bool> deviceChanged = () => agentState.DeviceChangedAt != device.TokenRevokedAt;
            // A successful Step resets failures. Each failure uses Backoff[failures] and then
            // increments, so the first waits 2 s, the fifth and later 60 s. Error text is masked
            // with the device token before it becomes Status.
            try { await Step(apiFactory(new Uri(device.Server)), device, stop); failures = 0; }
            catch (ApiException error) when (error.Status == HttpStatusCode.NotFound && error.Code == "device_revoked") { Status = "устройство отключено"; await Pause(RevokedPause, stop, deviceChanged); }
            catch (ApiException error) { Status = Redactor.Mask(error.Message, device.Token).Item1; await Pause(Backoff[Math.Min(failures++, Backoff.Length - 1)], stop, deviceChanged); }
            catch (Exception error) { Status = "нет связи: " + Redactor.Mask(error.Message, device.Token).Item1; await Pause(Backoff[Math.Min(failures++, Backoff.Length - 1)], stop, deviceChanged); }
        }
        }
        finally
        {
            // Maintenance is cancelled and awaited before disposal so the background task never
            // touches a disposed source.
            maintenance.Cancel();
            try { await host; } catch (Exception) { }
            maintenance.Dispose();
        }
    }
    private async Task Pause(TimeSpan delay, CancellationToken stop, Func<bool> wake = null)
    {
        var until = time.GetUtcNow() + delay;
        // Sleeps in slices of 10 ms to 1 s so stop and wake are rechecked at least once a second.
        // Cancellation simply ends the pause without throwing.
        while (time.GetUtcNow() < until && !stop.IsCancellationRequested && wake?.Invoke() != true)
            try { await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(1000, Math.Max(10, (until - time.GetUtcNow()).TotalMilliseconds))), time, stop); }
            catch (OperationCanceledException) { return; }
    }
    private async Task Flush(RemoteApi api, AgentState.Device device, CancellationToken stop)
    {
        foreach (var (jobId, result) in agentState.Outbox())
        {
            try { await api.Result(device.Token, jobId, result, stop); localLog.Write("result.sent", new { jobId, result.State }); }
            catch (ApiException error) when (error.Status is HttpStatusCode.NotFound or HttpStatusCode.Conflict) { localLog.Write("result.refused", new { jobId, error.Code }); }
            // Refused (404/409) results are dropped as delivered. Any other error escapes before
            // this line, leaving the entry queued for the next Flush.
            agentState.Delivered(jobId);
        }
    }
    private async Task Step(RemoteApi api, AgentState.Device device, CancellationToken stop)
    {
        // Results left from earlier passes are sent before polling, and again right after a job,
        // so a finished job is reported in the same pass.
        await Flush(api, device, stop);
        var asked = time.GetUtcNow();
        var answer = await api.Poll(device.Token, agentIdentity, null, stop);
        LastContact = time.GetUtcNow(); Status = answer.Status == "active" ? "online" : answer.Status;
        // When there is no job and no inventory to send, an answer that arrived in under
        // QuickEmptyAnswer is followed by a QuickEmptyPause. This keeps an immediately answering
        // server from driving back-to-back polls.
        if (answer.Job is { } job) { await RunJob(api, device, job, answer.ServerTime, stop); await Flush(api, device, stop); }
        else if (answer.InventoryDue && time.GetUtcNow() - lastInventoryTry > TimeSpan.FromHours(1))
        {
            lastInventoryTry = time.GetUtcNow();
            // Inventory collection gets at most 60 seconds. The result is masked with the device
            // token before upload.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop); limit.CancelAfter(TimeSpan.FromSeconds(60));
            var inventory = await jobExecutor.Inventory(limit.Token);
            var replaced = 0;
            await api.Inventory(device.Token, (JsonObject)Redactor.MaskJson(inventory, device.Token, ref replaced), stop);
            localLog.Write("inventory.sent", null);
        }
        else if (time.GetUtcNow() - asked < QuickEmptyAnswer) await Pause(QuickEmptyPause, stop);
    }
    private async Task RunJob(RemoteApi api, AgentState.Device device, JobDto job, DateTimeOffset serverTime, CancellationToken stop)
    {
        // shift converts server times to the local clock. If the server runs 30 s ahead and
        // ExpiresAt is 40 s past serverTime, ExpiresAt - shift is 40 s after local now.
        var shift = serverTime - time.GetUtcNow(); ResultDto result; Operations.Checked check;
        try { check = Operations.Check(job.Op, job.Args); } catch (OperationFailed error) { result = new ResultDto("failed", null, error.Message); agentState.Finished(job.Id, result); localLog.Write("job.refused", new { jobId=job.Id, job.Op, error.Message }); return; }
        if (check.Risk != job.Risk) { agentState.Finished(job.Id, new ResultDto("failed", null, "Класс риска задания не совпадает с операцией")); return; }
        // Validation failures are recorded as Finished without Started, so they reach the outbox
        // without the job ever running.
        if (job.ExpiresAt - shift <= time.GetUtcNow()) { agentState.Finished(job.Id, new ResultDto("failed", null, "Срок задания истёк до начала")); return; }
        agentState.Started(job); localLog.Write("job.start", new { jobId=job.Id, job.Op, job.Risk, job.Attempt });
        // The run deadline is RunSeconds clamped to 1–3600 seconds, so 0 becomes 1 s and 7200
        // becomes 1 h.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(stop); run.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(job.RunSeconds,1,3600)));
        using var watching = CancellationTokenSource.CreateLinkedTokenSource(stop); var cancelledByServer = false;
        // Polls the server with the job id while the job runs. An explicit Cancel or a
        // revoked-device error cancels the run. Other errors are retried after 5 s.
        var watch = Task.Run(async () =>
        {
            while (!watching.IsCancellationRequested)
            {
                try { var answer = await api.Poll(device.Token, agentIdentity, job.Id, watching.Token); LastContact = time.GetUtcNow(); if (answer.Cancel == true) { cancelledByServer = true; run.Cancel(); break; } }
                catch (OperationCanceledException) when (watching.IsCancellationRequested) { break; } catch (ApiException error) when (error.Revoked) { cancelledByServer = true; run.Cancel(); break; }
                catch (Exception) { try { await Task.Delay(TimeSpan.FromSeconds(5), time, watching.Token); } catch (OperationCanceledException) { break; } }
            }
        });
        // Outcome rules: a timeout or cancel on a read job, or any server cancel, is failed. On
        // other risks a timeout or unexpected error is unknown, since side effects may have
        // happened. When stop is requested, the exception escapes and no result is recorded.
        try { var output = await jobExecutor.Run(check, run.Token); var replaced = 0; var masked = Redactor.MaskJson(output, device.Token, ref replaced); result = new ResultDto("succeeded", masked, null); }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { result = new ResultDto(check.Risk == "read" || cancelledByServer ? "failed" : "unknown", null, cancelledByServer ? "Отменено" : $"Не уложилось в {job.RunSeconds} с" + (check.Risk == "read" ? "" : ": исход неизвестен, проверьте состояние")); }
        catch (OperationFailed error) { result = new ResultDto("failed", null, Redactor.Mask(error.Message,device.Token).Item1); }
        catch (Exception error) when (!stop.IsCancellationRequested) { result = new ResultDto(check.Risk == "read" ? "failed" : "unknown", null, Redactor.Mask(error.GetType().Name + ": " + error.Message, device.Token).Item1); }
        finally { watching.Cancel(); try { await watch; } catch (Exception) { } }
        // The logged error is cut to its first 200 characters. The stored result keeps the full
        // text.
        agentState.Finished(job.Id, result); localLog.Write("job.end", new { jobId=job.Id, job.Op, result.State, Error = result.Error is {Length:>200} ? result.Error[..200] : result.Error });
    }
}
