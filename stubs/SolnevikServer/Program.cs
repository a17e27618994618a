// Stand-in for the Solnevik server (the real one cannot be had here): an HttpListener on 127.0.0.1 that answers
// the Remote agent's v1/remote API from what a run queues. No business rules of its own beyond keeping state.
//   mono SolnevikServer.exe <port> [page-state.json]      (the page part is in Page.cs, releases and diagnostics in Release.cs)
// A run drives it through /stub/...:
//   POST /stub/remote/codes {"code":"123456"}              a pairing code the agent may use once (srp1.123456)
//   POST /stub/remote/jobs {"op":"system.memory","args":{},"risk":"read","runSeconds":30}   queues a job, answers its id
//   POST /stub/remote/jobs/<id>/cancel                       asks the running agent to cancel it
//   POST /stub/remote/devices/<id>/revoke                    revokes a paired device
//   GET  /stub/remote/devices | /stub/remote/results | /stub/remote/inventory
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SolnevikServer;

internal static class Program
{
    private static readonly object Gate = new();
    private static readonly HashSet<string> Codes = [];
    private static readonly JsonObject Devices = [];          // token -> device
    private static readonly List<JsonObject> Jobs = [];       // queued and handed-out jobs
    private static readonly JsonObject Results = [];          // job id -> result
    private static readonly JsonObject Inventory = [];        // device id -> inventory

    private static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
        Page.Load(args.Length > 1 ? args[1] : "page-state.json");
        listener.Start();
        Console.WriteLine($"Solnevik server stand-in on http://127.0.0.1:{args[0]}/");
        while (true)
        {
            var context = listener.GetContext();
            Task.Run(() => Serve(context));
        }
    }

    private static void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath.TrimEnd('/');
        var bytes = new MemoryStream();
        request.InputStream.CopyTo(bytes);
        if (Release.Route(request, path, bytes.ToArray()) is var (status, raw, type))
        {
            Console.WriteLine($"{request.HttpMethod} {path} -> {status}");
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = raw.Length;   // the till counts its download progress against it
            context.Response.OutputStream.Write(raw, 0, raw.Length);
            context.Response.Close();
            return;
        }
        string body = Encoding.UTF8.GetString(bytes.ToArray());
        string bearer = request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
        (int Status, JsonNode? Answer) reply;
        try
        {
            lock (Gate) reply = Route(request.HttpMethod, path, bearer, body.Length == 0 ? null : JsonNode.Parse(body));
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            reply = Error(400, "bad_request", error.Message);
        }
        Console.WriteLine($"{request.HttpMethod} {path} -> {reply.Status}");
        byte[] answer = Encoding.UTF8.GetBytes(reply.Answer?.ToJsonString() ?? "null");
        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
    }

    private static (int, JsonNode?) Error(int status, string code, string message) =>
        (status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    private static (int, JsonNode?) Ok(JsonNode? answer = null) => (200, answer ?? new JsonObject { ["ok"] = true });

    private static (int, JsonNode?) Route(string method, string path, string bearer, JsonNode? body)
    {
        if (Page.Route(method, path, body) is { } page) return page;
        if (method == "POST" && path == "/v1/remote/pair")
        {
            if (!bearer.StartsWith("srp1.") || !Codes.Remove(bearer.Substring(5))) return Error(401, "invalid_code", "Код привязки неверен или уже использован");
            string id = Guid.NewGuid().ToString("D"), token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=');
            var device = new JsonObject
            {
                ["deviceId"] = id, ["token"] = token, ["businessId"] = "business-1", ["shopId"] = "shop-1", ["shopName"] = "Магазин 1",
                ["name"] = body?["machineName"]?.GetValue<string>() ?? "Касса", ["revoked"] = false,
            };
            Devices[token] = device;
            return Ok(device.DeepClone());
        }
        if (path.StartsWith("/v1/remote/agent/"))
        {
            if (Devices[bearer] is not JsonObject device) return Error(401, "unauthorized", "Токен устройства не принят");
            if (device["revoked"]!.GetValue<bool>()) return Error(404, "device_revoked", "Устройство отключено");
            string deviceId = device["deviceId"]!.GetValue<string>();
            if (path == "/v1/remote/agent/poll")
            {
                string? busy = body?["busy"]?.GetValue<string>();
                JsonObject? job = null;
                if (busy is null && Jobs.FirstOrDefault(j => j["state"]!.GetValue<string>() == "queued") is { } next)
                {
                    next["state"] = "sent";
                    job = new JsonObject { ["id"] = next["id"]!.DeepClone(), ["op"] = next["op"]!.DeepClone(), ["args"] = next["args"]?.DeepClone(), ["risk"] = next["risk"]!.DeepClone(),
                        ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(10), ["runSeconds"] = next["runSeconds"]!.DeepClone(), ["attempt"] = 1 };
                }
                bool cancel = busy is not null && Jobs.Any(j => j["id"]!.GetValue<string>() == busy && j["cancel"]!.GetValue<bool>());
                return Ok(new JsonObject { ["status"] = "active", ["serverTime"] = DateTimeOffset.UtcNow, ["inventoryDue"] = Inventory[deviceId] is null, ["cancel"] = cancel, ["job"] = job });
            }
            if (path == "/v1/remote/agent/inventory")
            {
                Inventory[deviceId] = body?["inventory"]?.DeepClone();
                return Ok();
            }
            if (Regex.Match(path, "^/v1/remote/agent/jobs/([^/]+)/result$") is { Success: true } result)
            {
                if (!Jobs.Any(j => j["id"]!.GetValue<string>() == result.Groups[1].Value)) return Error(404, "job_not_found", "Задание не найдено");
                if (Results[result.Groups[1].Value] is not null) return Error(409, "result_exists", "Результат уже получен");
                Results[result.Groups[1].Value] = body?.DeepClone();
                return Ok();
            }
        }
        if (method == "POST" && path == "/stub/remote/codes") { Codes.Add(body!["code"]!.GetValue<string>()); return Ok(); }
        if (method == "POST" && path == "/stub/remote/jobs")
        {
            var job = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"), ["op"] = body!["op"]!.DeepClone(), ["args"] = body["args"]?.DeepClone() ?? new JsonObject(),
                ["risk"] = body["risk"]?.DeepClone() ?? "read", ["runSeconds"] = body["runSeconds"]?.DeepClone() ?? 60, ["state"] = "queued", ["cancel"] = false,
            };
            Jobs.Add(job);
            return Ok(new JsonObject { ["id"] = job["id"]!.DeepClone() });
        }
        if (method == "POST" && Regex.Match(path, "^/stub/remote/jobs/([^/]+)/cancel$") is { Success: true } cancelled)
        {
            foreach (var job in Jobs.Where(j => j["id"]!.GetValue<string>() == cancelled.Groups[1].Value)) job["cancel"] = true;
            return Ok();
        }
        if (method == "POST" && Regex.Match(path, "^/stub/remote/devices/([^/]+)/revoke$") is { Success: true } revoked)
        {
            foreach (var device in Devices.Select(d => d.Value!.AsObject()).Where(d => d["deviceId"]!.GetValue<string>() == revoked.Groups[1].Value)) device["revoked"] = true;
            return Ok();
        }
        if (method == "GET" && path == "/stub/remote/devices") return Ok(new JsonArray([.. Devices.Select(d => d.Value!.DeepClone())]));
        if (method == "GET" && path == "/stub/remote/results") return Ok(Results.DeepClone());
        if (method == "GET" && path == "/stub/remote/inventory") return Ok(Inventory.DeepClone());
        return Error(404, "not_found", "Нет такого адреса");
    }
}
