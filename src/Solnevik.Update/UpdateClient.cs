/*
 * Fetches a short release description from the update origin, then streams the installer it names
 * into a new file while hashing it. Check caps the body at 16 KiB and 8 seconds before handing the
 * text to Release.Read. Download resolves the Release's Url against Release.Origin and keeps the
 * file only if its size and SHA-256 check out. Both methods share one HttpClient, freed by
 * Dispose.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Solnevik.Update;

public sealed class UpdateClient : IDisposable
{
    private const long MaxBytes = 256 * 1024 * 1024;
    private readonly HttpClient client;

    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails the 200-only checks; with decompression
    /// off, the hashed bytes are exactly the bytes sent.
    /// </summary>
    public UpdateClient()
        : this(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
        })
    {
    }

    public UpdateClient(HttpMessageHandler transport)
    {
        client = new HttpClient(transport)
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
    }

    public async Task<Release?> Check(Version installed, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using var response = await client.GetAsync(new Uri(Release.Origin, "windows/release"),
            HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("Выпуск недоступен");
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var bytes = new MemoryStream();
        var chunk = new byte[4096];
        while (await stream.ReadAsync(chunk, timeout.Token) is int n and > 0)
        {
            // With a 16 KiB limit, 16,000 bytes already held plus a 4,096-byte chunk throws.
            if (bytes.Length + n > 16 * 1024) throw new InvalidDataException();
            bytes.Write(chunk, 0, n);
        }
        return Release.Read(Encoding.UTF8.GetString(bytes.ToArray()), installed);
    }

    public async Task Download(Release release, string file, IProgress<int> progress, CancellationToken token)
    {
        release.Validate();
        var created = false;
        try
        {
            using var response = await client.GetAsync(new Uri(Release.Origin, release.Url),
                HttpCompletionOption.ResponseHeadersRead, token);
            if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("Установщик недоступен");
            var total = response.Content.Headers.ContentLength;
            // A missing Content-Length passes; a size of zero or over 256 MiB fails before any
            // file exists.
            if (total is > MaxBytes or 0) throw new InvalidDataException("Неверный размер установщика");
            using var stream = await response.Content.ReadAsStreamAsync(token);
            // CreateNew throws on an existing file while created is still false, so that file is
            // not deleted.
            using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            created = true;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65536];
            long size = 0;
            while (await stream.ReadAsync(buffer, token) is int read and > 0)
            {
                size += read;
                if (size > MaxBytes) throw new InvalidDataException("Установщик слишком большой");
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                hash.AppendData(buffer, 0, read);
                // Progress is capped at 99 until verified: 50 MiB of 200 MiB reports 25, and with
                // no length it reports 0.
                progress.Report(total > 0 ? (int)Math.Min(99, 100 * size / total.Value) : 0);
            }
            // The body is accepted only if it is non-empty, its byte count equals Content-Length
            // when one was sent, and its lowercase hex SHA-256 equals release.Sha256.
            if (size == 0 || total is { } expected && size != expected
                || Convert.ToHexStringLower(hash.GetHashAndReset()) != release.Sha256)
                throw new InvalidDataException("Проверка установщика не пройдена. Повторите обновление.");
            await output.FlushAsync(token);
            // Writes through to disk before 100 signals a finished installer.
            output.Flush(true);
            progress.Report(100);
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file this call created so it
            // is never run; a file that was there before is left alone.
            if (created) File.Delete(file);
            throw;
        }
    }

    public void Dispose() => client.Dispose();
}
