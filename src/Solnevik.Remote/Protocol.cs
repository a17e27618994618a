using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Solnevik.Remote;

/// <summary>The JSON of protocol v1 and of the Agent's local files: camelCase, as the server writes it.</summary>
public static class Protocol
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>A poll for the next job; Busy is the id of the job being run, or null.</summary>
public sealed record PollRequest(string AgentVersion, string Os, string MachineName, string? Busy, int Protocol = 1);

/// <summary>Keeps the device token out of the status, the log and the results.</summary>
public static class Redactor
{
    public const string Mark = "***";

    /// <summary>The text with every occurrence of the token replaced, and how many there were.</summary>
    public static (string Text, int Count) Mask(string text, string token)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(token)) return (text, 0);
        int count = 0;
        string masked = Regex.Replace(text, Regex.Escape(token), _ => { count++; return Mark; });
        return (masked, count);
    }

    /// <summary>A copy of the tree with the token masked in every name and string value; count adds the replacements.</summary>
    public static JsonNode? MaskJson(JsonNode? node, string token, ref int count)
    {
        switch (node)
        {
            case JsonObject value:
                var result = new JsonObject();
                foreach (var property in value)
                {
                    var (name, masked) = Mask(property.Key, token);
                    count += masked;
                    result[name] = MaskJson(property.Value, token, ref count);
                }
                return result;
            case JsonArray items:
                var array = new JsonArray();
                foreach (var item in items) array.Add(MaskJson(item, token, ref count));
                return array;
            case JsonValue text when text.TryGetValue<string>(out var value):
                var (maskedText, replaced) = Mask(value, token);
                count += replaced;
                return JsonValue.Create(maskedText);
            default:
                return node?.DeepClone();
        }
    }
}

/// <summary>The operations the Agent runs for the server, each with the risk class derived from it.</summary>
public static class Operations
{
    /// <summary>An allowed operation with its checked arguments: a service name, or a full file path.</summary>
    public sealed record Checked(string Op, string Risk, string? Name = null, string? Path = null);

    public static Checked Check(string op, JsonElement args)
    {
        switch (op)
        {
            case "service.status":
                return new(op, "read", ServiceName(args));
            case "service.start" or "service.stop" or "service.restart":
                var name = ServiceName(args);
                // Stopping the Agent's own service would end the job with no result to report.
                if (op != "service.start" && string.Equals(name, ServiceHost.Name, StringComparison.OrdinalIgnoreCase))
                    throw new OperationFailed("Solnevik Remote не останавливает собственную службу");
                return new(op, "change", name);
            case "net.routes" or "net.neighbours" or "devices.list" or "system.memory":
                return new(op, "read");
            case "file.info":
                var path = Text(args, "path");
                if (path is null || !System.IO.Path.IsPathRooted(path) || path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                    throw new OperationFailed("Укажите полный путь к файлу");
                return new(op, "read", Path: path);
            default:
                throw new OperationFailed("Операция не поддерживается: " + op);
        }
    }

    private static string? Text(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string ServiceName(JsonElement args) =>
        Text(args, "name") is { } name && Regex.IsMatch(name, @"^[A-Za-z0-9_.\-]{1,80}$") ? name : throw new OperationFailed("Укажите имя службы");
}

public interface IExecutor
{
    Task Maintain(CancellationToken token);
    Task<JsonObject> Inventory(CancellationToken token);
    Task<JsonNode?> Run(Operations.Checked operation, CancellationToken token);
}

public interface ISecretProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
