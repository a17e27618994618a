// The release and diagnostics part of the Solnevik server stand-in:
//   POST /stub/release?version=1.0.1 (body: the package, a zip the msiexec stand-in installs)   offers it as the release
//   GET  /windows/release, GET /windows/installer/<version>.msi                                 what the till downloads
//   POST /diagnostics/client-event                                                              a till's recovery event
//   GET  /stub/diagnostics                                                                      the events received
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SolnevikServer;

internal static class Release
{
    private static string? version;
    private static byte[] package = [];
    private static readonly JsonArray Diagnostics = [];

    /// <summary>Answers the calls above (status, body, content type), or null for any other.</summary>
    internal static (int, byte[], string)? Route(HttpListenerRequest request, string path, byte[] body)
    {
        const string json = "application/json; charset=utf-8";
        if (request.HttpMethod == "POST" && path == "/stub/release")
        {
            (version, package) = (request.QueryString["version"], body);
            return (200, Encoding.UTF8.GetBytes("{\"ok\":true}"), json);
        }
        if (request.HttpMethod == "GET" && path == "/windows/release")
        {
            if (version is null) return (404, [], json);
            var release = new JsonObject
            {
                ["version"] = version, ["url"] = $"windows/installer/{version}.msi",
                ["sha256"] = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "").ToLowerInvariant(),
            };
            return (200, Encoding.UTF8.GetBytes(release.ToJsonString()), json);
        }
        if (request.HttpMethod == "GET" && version is not null && path == $"/windows/installer/{version}.msi")
            return (200, package, "application/octet-stream");
        if (request.HttpMethod == "POST" && path == "/diagnostics/client-event")
        {
            var headers = new JsonObject();
            foreach (string name in request.Headers.AllKeys) headers[name] = request.Headers[name];
            lock (Diagnostics) Diagnostics.Add(new JsonObject { ["at"] = DateTimeOffset.UtcNow, ["body"] = Encoding.UTF8.GetString(body), ["headers"] = headers });
            return (200, Encoding.UTF8.GetBytes("{\"ok\":true}"), json);
        }
        if (request.HttpMethod == "GET" && path == "/stub/diagnostics")
            lock (Diagnostics) return (200, Encoding.UTF8.GetBytes(Diagnostics.ToJsonString()), json);
        return null;
    }
}
