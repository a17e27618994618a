// The web till page of the Solnevik server stand-in. GET / serves a plain page; POST / takes the desktop's bridge
// message {id, method, input} and answers {id, ok, result}. Answers come from the state file (shop, device, cashier,
// catalogue, webMenu), or from a page request a run queued; what the desktop writes is kept under "written". The
// catalogue takes the bindings the desktop reserves and completes, "terminals" the terminals it binds, and "claims"
// the payment intents whose dispatch it was granted (once each).
//   POST /stub/page/requests {"method":"weightRequest","result":{...}}   the next call of that method gets this result
//   GET  /stub/page/state                                                 the state file, with what the desktop wrote
//   GET  /stub/page/calls                                                 the last calls the desktop made
using System.Text.Json.Nodes;

namespace SolnevikServer;

internal static class Page
{
    private static readonly Dictionary<string, Queue<JsonNode?>> Queued = [];
    private static readonly List<JsonNode> Calls = [];
    private static string file = "page-state.json";
    private static JsonObject state = [];

    internal static void Load(string path)
    {
        file = Path.GetFullPath(path);
        if (File.Exists(file))
        {
            state = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            return;
        }
        string shop = Guid.NewGuid().ToString("D"), device = Guid.NewGuid().ToString("D");
        state = new JsonObject
        {
            ["shopId"] = shop, ["deviceId"] = device, ["cashierId"] = "cashier-1", ["webMenu"] = false,
            ["catalogue"] = new JsonObject
            {
                ["protocol"] = 2, ["shopId"] = shop, ["deviceId"] = device, ["format"] = "27", ["prefix"] = "2",
                ["items"] = new JsonArray(new JsonObject
                {
                    ["lfCode"] = 0, ["code"] = "", ["name"] = "Яблоки", ["price"] = 89000, ["productId"] = Guid.NewGuid().ToString("D"),
                    ["pendingHashes"] = "", ["barcode"] = "", ["requestedLfCode"] = 0,
                }),
            },
            ["written"] = new JsonObject(),
        };
        Save();
    }

    private static void Save() => File.WriteAllText(file, state.ToJsonString(new() { WriteIndented = true }));

    internal static (int, JsonNode?)? Route(string method, string path, JsonNode? body)
    {
        if (method == "GET" && path == "") return (200, "Solnevik · касса (страница-заглушка)");
        if (method == "POST" && path == "") return (200, Call(body!["id"]!.GetValue<long>(), body["method"]!.GetValue<string>(), body["input"]));
        if (method == "POST" && path == "/stub/page/requests")
        {
            string name = body!["method"]!.GetValue<string>();
            if (!Queued.TryGetValue(name, out var queue)) Queued[name] = queue = new Queue<JsonNode?>();
            queue.Enqueue(body["result"]?.DeepClone());
            return (200, new JsonObject { ["ok"] = true });
        }
        if (method == "GET" && path == "/stub/page/state") return (200, state.DeepClone());
        if (method == "GET" && path == "/stub/page/calls") return (200, new JsonArray([.. Calls.Select(c => c.DeepClone())]));
        return null;
    }

    private static JsonNode Call(long id, string name, JsonNode? input)
    {
        Calls.Add(new JsonObject { ["at"] = DateTimeOffset.UtcNow, ["method"] = name, ["input"] = input?.DeepClone() });
        if (Calls.Count > 500) Calls.RemoveAt(0);
        if (input is not null) state["written"]![name] = input.DeepClone();
        var result = Queued.TryGetValue(name, out var queue) && queue.Count > 0 ? queue.Dequeue() : Answer(name, input);
        if (input is not null) Save();
        return new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result };
    }

    private static JsonNode? Answer(string name, JsonNode? input)
    {
        JsonObject Till() => new() { ["ok"] = true, ["shopId"] = state["shopId"]!.DeepClone(), ["deviceId"] = state["deviceId"]!.DeepClone() };
        switch (name)
        {
            case "weightContext":
                return Till();
            case "diagnosticContext":
            case "paymentContext":
                var till = Till();
                till["cashierId"] = state["cashierId"]!.DeepClone();
                till["canConfigure"] = true;
                return till;
            case "equipmentRequest":
                var request = Till();
                request["idle"] = true;
                return request;
            case "scaleSetupCatalogue":
            case "scaleCatalogueV2":
                return new JsonObject { ["ok"] = true, ["catalogue"] = state["catalogue"]!.DeepClone() };
            case "reserveScaleItems":
            case "completeScaleCreations":
                return Bind(name == "reserveScaleItems", input!);
            case "paymentBind":
                if (state["terminals"] is not JsonObject terminals) state["terminals"] = terminals = [];
                terminals[input!["id"]!.GetValue<string>()] = input.DeepClone();
                return new JsonObject { ["ok"] = true };
            case "paymentClaim":
                if (state["claims"] is not JsonArray claims) state["claims"] = claims = [];
                string intent = input!["intentId"]!.GetValue<string>();
                if (claims.Any(c => c!.GetValue<string>() == intent)) return new JsonObject { ["ok"] = false };
                claims.Add(intent);
                return new JsonObject { ["ok"] = true };
            case "stateSnapshot":
                return new JsonObject { ["ok"] = true, ["state"] = state.DeepClone() };
            case "checkScaleSetupLabel":
            case "reportScaleInventory":
                return new JsonObject { ["ok"] = true };
            case "backupSnapshot":
                return new JsonObject { ["context"] = Till(), ["operations"] = new JsonArray() }.ToJsonString();
            case "nativeRecovery":
                return new JsonObject { ["idle"] = true };
            case "nativeRequest":
                return state["webMenu"]!.GetValue<bool>() ? new JsonObject() : null;
            case "checkWebUpdate":
            case "updateStatus":
                return new JsonObject { ["waiting"] = false };
            case "nativeDiagnostics":
                return new JsonObject { ["accepted"] = new JsonArray([.. (input?["events"]?.AsArray() ?? []).Select(e => e?["id"]?.DeepClone())]) };
            default:
                return null;
        }
    }

    /// <summary>
    /// Puts the sent bindings into the catalogue by productId: PLU and code (lfCode and code, or for an existing
    /// binding scaleId and deviceCode), and the creation hash as pending while reserved, cleared when completed.
    /// </summary>
    private static JsonNode Bind(bool reserve, JsonNode input)
    {
        var items = state["catalogue"]!["items"]!.AsArray();
        var found = input["items"]!.AsArray().Select(sent => (Sent: sent!,
            Item: items.FirstOrDefault(i => i!["productId"]!.GetValue<string>() == sent!["productId"]!.GetValue<string>()))).ToArray();
        if (found.FirstOrDefault(f => f.Item is null).Sent is { } missing)
            return new JsonObject { ["ok"] = false, ["message"] = $"Товар {missing["productId"]} не найден в каталоге." };
        foreach (var (sent, item) in found)
        {
            item!["lfCode"] = (sent["lfCode"] ?? sent["scaleId"])!.DeepClone();
            item["code"] = (sent["code"] ?? sent["deviceCode"])!.DeepClone();
            item["pendingHashes"] = reserve ? sent["creationHash"]?.DeepClone() ?? "" : "";
        }
        return new JsonObject { ["ok"] = true };
    }
}
