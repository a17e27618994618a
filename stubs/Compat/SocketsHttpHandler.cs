// Stand-in for .NET's SocketsHttpHandler, which net48 lacks and whose Mono version has no ConnectCallback.
// Compiled into the assemblies that call it. Called members only: every request gets a fresh connection from
// ConnectCallback, TLS (SslStream, default certificate validation, the request's host as server name) for
// https, then one HTTP/1.1 exchange (Content-Length, chunked or read-to-close body).
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Text;

namespace System.Net.Http;

/// <summary>
/// The context carries the request URI's host and port to ConnectCallback, which must be set:
/// unlike .NET's handler, which opens its own socket when the callback is null, this one throws.
/// </summary>
public sealed class SocketsHttpConnectionContext(DnsEndPoint dnsEndPoint, HttpRequestMessage initialRequestMessage)
{
    public DnsEndPoint DnsEndPoint { get; } = dnsEndPoint;
    public HttpRequestMessage InitialRequestMessage { get; } = initialRequestMessage;
}

public sealed class SocketsHttpHandler : HttpMessageHandler
{
    /// <summary>
    /// AllowAutoRedirect, UseProxy and PooledConnectionLifetime are stored and never read here, so
    /// unlike .NET, redirects come back as responses and no proxy or connection pool is used.
    /// </summary>
    public bool AllowAutoRedirect { get; set; } = true;
    public bool UseProxy { get; set; } = true;
    public TimeSpan ConnectTimeout { get; set; } = Threading.Timeout.InfiniteTimeSpan;
    public TimeSpan PooledConnectionLifetime { get; set; } = Threading.Timeout.InfiniteTimeSpan;
    public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? ConnectCallback { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Uri uri = request.RequestUri ?? throw new InvalidOperationException("No request URI");
        Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>> connect = ConnectCallback ?? throw new InvalidOperationException("No ConnectCallback");
        Stream stream;
        using (CancellationTokenSource connecting = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            connecting.CancelAfter(ConnectTimeout);
            stream = await connect(new SocketsHttpConnectionContext(new DnsEndPoint(uri.Host, uri.Port), request), connecting.Token);
        }
        using (token.Register(stream.Dispose))
        {
            try
            {
                if (uri.Scheme == Uri.UriSchemeHttps)
                {
                    SslStream tls = new(stream, false);
                    stream = tls;
                    await tls.AuthenticateAsClientAsync(uri.Host);
                }
                await WriteRequest(stream, request, uri, token);
                return await ReadResponse(stream, request);
            }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            finally { stream.Dispose(); }
        }
    }

    private static async Task WriteRequest(Stream stream, HttpRequestMessage request, Uri uri, CancellationToken token)
    {
        byte[] body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync();
        StringBuilder head = new($"{request.Method.Method} {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\n");
        foreach (var header in request.Headers.Where(h => !h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)))
            head.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).Append("\r\n");
        if (request.Content is not null)
            foreach (var header in request.Content.Headers.Where(h => !h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
                head.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).Append("\r\n");
        if (request.Content is not null || request.Method != HttpMethod.Get) head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        head.Append("\r\n");
        byte[] bytes = Encoding.ASCII.GetBytes(head.ToString());
        await stream.WriteAsync(bytes, 0, bytes.Length, token);
        await stream.WriteAsync(body, 0, body.Length, token);
        await stream.FlushAsync(token);
    }

    private static async Task<HttpResponseMessage> ReadResponse(Stream stream, HttpRequestMessage request)
    {
        BufferedStream input = new(stream);
        // Any 1xx line, such as 100 Continue, is taken as the final response, whereas .NET's
        // handler skips interim responses.
        string[] status = (await ReadLine(input) ?? throw new IOException("Connection closed before the response")).Split([' '], 3);
        if (status.Length < 2 || !status[0].StartsWith("HTTP/1.", StringComparison.Ordinal)) throw new IOException("Not an HTTP/1.x response");
        HttpResponseMessage response = new((HttpStatusCode)int.Parse(status[1], CultureInfo.InvariantCulture))
        {
            ReasonPhrase = status.Length > 2 ? status[2] : "", RequestMessage = request, Version = HttpVersion.Version11
        };
        List<KeyValuePair<string, string>> headers = [];
        for (string? line = await ReadLine(input); !string.IsNullOrEmpty(line); line = await ReadLine(input))
        {
            int colon = line!.IndexOf(':');
            if (colon > 0) headers.Add(new(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
        }
        string? Header(string name) => headers.LastOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        MemoryStream body = new();
        if (Header("Transfer-Encoding")?.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            for (int size; (size = int.Parse((await ReadLine(input) ?? "0").Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture)) > 0; await ReadLine(input))
                await Copy(input, body, size);
            while (!string.IsNullOrEmpty(await ReadLine(input))) { }
        }
        else if (Header("Content-Length") is string length) await Copy(input, body, long.Parse(length, CultureInfo.InvariantCulture));
        else await input.CopyToAsync(body);
        // The whole body is buffered before SendAsync returns, even where .NET would hand back a
        // body that is still streaming.
        response.Content = new ByteArrayContent(body.ToArray());
        foreach (var header in headers.Where(h => !h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)))
            if (!response.Headers.TryAddWithoutValidation(header.Key, header.Value)) response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return response;
    }

    private static async Task<string?> ReadLine(Stream input)
    {
        List<byte> line = [];
        byte[] one = new byte[1];
        while (await input.ReadAsync(one, 0, 1) == 1)
        {
            if (one[0] == '\n') return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            line.Add(one[0]);
        }
        return line.Count == 0 ? null : Encoding.ASCII.GetString(line.ToArray());
    }

    private static async Task Copy(Stream input, Stream output, long count)
    {
        byte[] buffer = new byte[8192];
        for (int read; count > 0; count -= read)
        {
            read = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read == 0) throw new IOException("Connection closed inside the response body");
            await output.WriteAsync(buffer, 0, read);
        }
    }
}
