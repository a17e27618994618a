using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solnevik.Remote;

/// <summary>The device record is kept with machine-scope DPAPI, so the service and an administrator's terminal both read it.</summary>
internal sealed class DpapiProtector : ISecretProtector
{
    public byte[] Protect(byte[] data) => Native.Dpapi(data, true);
    public byte[] Unprotect(byte[] data) => Native.Dpapi(data, false);
}

/// <summary>Runs the allowed operations through the service manager and the Windows tables.</summary>
internal sealed class AgentExecutor : IExecutor
{
    private static JsonNode? Node(object value) => JsonSerializer.SerializeToNode(value, Protocol.Json);

    /// <summary>The Agent keeps nothing that needs periodic upkeep: its log rolls over as it writes.</summary>
    public Task Maintain(CancellationToken token) => Task.CompletedTask;

    public async Task<JsonNode?> Run(Operations.Checked operation, CancellationToken token)
    {
        switch (operation.Op)
        {
            case "service.start" or "service.stop" or "service.restart":
                var state = await ServiceHost.Control(operation.Name!, operation.Op.Substring("service.".Length), token);
                return Node(new { name = operation.Name, state });
        }
        return await Task.Run(() => operation.Op switch
        {
            "service.status" => Node(new { name = operation.Name, state = ServiceHost.State(operation.Name!) }),
            "net.routes" => Node(Native.Routes()),
            "net.neighbours" => Node(Native.Arp()),
            "devices.list" => Node(Native.PresentDevices()),
            "system.memory" => Memory(),
            "file.info" => File(operation.Path!),
            _ => throw new OperationFailed("Операция не поддерживается: " + operation.Op),
        }, token);
    }

    private static JsonNode? Memory()
    {
        var (total, available) = Native.Memory();
        return Node(new { total, available });
    }

    private static JsonNode? File(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Node(new { path = Native.FinalPath(file.SafeFileHandle), longPath = Native.LongPath(path), size = file.Length, modifiedAt = System.IO.File.GetLastWriteTimeUtc(path) });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new OperationFailed("Файл недоступен: " + error.Message);
        }
    }

    /// <summary>The read-only facts of this machine; a part that cannot be read carries its error instead.</summary>
    public Task<JsonObject> Inventory(CancellationToken token) => Task.Run(() =>
    {
        JsonNode? Part(Func<JsonNode?> read)
        {
            token.ThrowIfCancellationRequested();
            try { return read(); }
            catch (Exception error) when (error is not OperationCanceledException) { return Node(new { error = error.GetType().Name }); }
        }
        return new JsonObject
        {
            ["machineName"] = Environment.MachineName,
            ["os"] = RuntimeInformation.OSDescription,
            ["memory"] = Part(Memory),
            ["agentService"] = Part(() => ServiceHost.State(ServiceHost.Name)),
            ["devices"] = Part(() => Node(Native.PresentDevices())),
            ["routes"] = Part(() => Node(Native.Routes())),
            ["neighbours"] = Part(() => Node(Native.Arp())),
        };
    }, token);
}
