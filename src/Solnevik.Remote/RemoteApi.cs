/*
 * Sends the Agent's requests to the Solnevik server and turns failures into ApiException.
 * CheckServer reduces a typed address to a base URI, and each endpoint method calls Send with its
 * own path, bearer token, body and time limit. Send adds the bearer and protocol headers, reads
 * the whole reply under a timeout linked to the caller's cancellation, and either deserializes it
 * into the requested type or throws ApiException with the server's error code and message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Solnevik.Remote;

/// <summary>
/// Code is the server's error.code, or HTTP_ plus the status number when the body lacks one.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }
    public HttpStatusCode Status { get; }
    public string Code { get; }
    /// <summary>
    /// Any 401 counts as revocation, whatever the error code says.
    /// </summary>
    public bool Revoked => Status == HttpStatusCode.Unauthorized;
}

/// The Agent's protocol v1. Every request carries its token in the Bearer
/// header: the `srp1.` pairing code when pairing, the device token afterwards.
public sealed class RemoteApi
{
    private readonly HttpClient http;
    public RemoteApi(HttpClient http, Uri server) { this.http = http; Server = server; }
    public Uri Server { get; }

    /// Shop address: HTTPS always, HTTP only to a loopback listener, and never
    /// userinfo or a query. Only scheme and authority are kept, with a
    /// trailing slash so relative paths resolve from the root.
    public static Uri CheckServer(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo) || uri.Query.Length > 0)
            throw new ArgumentException("Адрес сервера Solnevik неверен");
        bool loopback = uri.IsLoopback;
        if (uri.Scheme != Uri.UriSchemeHttps && !(loopback && uri.Scheme == Uri.UriSchemeHttp))
            throw new ArgumentException("Сервер Solnevik — только HTTPS");
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }

    private async Task<T> Send<T>(HttpMethod method, string path, string bearer, object? body, TimeSpan timeout, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(method, new Uri(Server, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.Add("X-Solnevik-Protocol", "1");
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Protocol.Json);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Caller cancellation or the timeout, whichever comes first, stops both the send and the
        // body read.
        linked.CancelAfter(timeout);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, linked.Token);
        var text = await response.Content.ReadAsStringAsync(linked.Token);
        if (!response.IsSuccessStatusCode)
        {
            var code = "HTTP_" + (int)response.StatusCode;
            var msg = "Сервер ответил " + (int)response.StatusCode;
            try
            {
                // A non-JSON or empty body keeps the default code and message.
                if (JsonNode.Parse(text) is JsonObject root && root["error"] is JsonObject err)
                {
                    code = (err["code"] as JsonValue)?.ToString() ?? code;
                    msg = (err["message"] as JsonValue)?.ToString() ?? msg;
                }
            }
            catch (System.Text.Json.JsonException) { }
            throw new ApiException(response.StatusCode, code, msg);
        }
        // A literal null body becomes EMPTY; malformed JSON throws from the deserializer instead.
        return System.Text.Json.JsonSerializer.Deserialize<T>(text, Protocol.Json)
            ?? throw new ApiException(response.StatusCode, "EMPTY", "Пустой ответ сервера");
    }

    /// <summary>
    /// The pairing code goes in the bearer header behind the srp1. prefix.
    /// </summary>
    public Task<PairResponse> Pair(string code, AgentIdentity id, CancellationToken cancel)
        => Send<PairResponse>(HttpMethod.Post, "v1/remote/pair", "srp1." + code.Trim(),
            new PairRequest(id.Version, id.Os, id.MachineName, 1), TimeSpan.FromSeconds(30), cancel);

    /// <summary>
    /// The busy value is sent as given in the body, with a 45 s limit.
    /// </summary>
    public Task<PollResponse> Poll(string token, AgentIdentity id, string busy, CancellationToken cancel)
        => Send<PollResponse>(HttpMethod.Post, "v1/remote/agent/poll", token,
            new PollRequest(id.Version, id.Os, id.MachineName, busy, 1), TimeSpan.FromSeconds(45), cancel);

    public Task<JsonObject> Result(string token, string jobId, ResultDto result, CancellationToken cancel)
        => Send<JsonObject>(HttpMethod.Post, $"v1/remote/agent/jobs/{jobId}/result", token,
            result, TimeSpan.FromSeconds(60), cancel);

    /// <summary>
    /// The inventory is wrapped in an object with one inventory property.
    /// </summary>
    public Task<JsonObject> Inventory(string token, JsonObject inventory, CancellationToken cancel)
        => Send<JsonObject>(HttpMethod.Post, "v1/remote/agent/inventory", token,
            new { inventory }, TimeSpan.FromSeconds(60), cancel);
}
