/*
 * Tests the scale worker in two ways. RunWorker launches the worker executable under mono, writes
 * one JSON request to stdin and parses the one JSON document it prints. The session test drives
 * WeightSessionServer.Run in process through LineFeed and LineSink, which stand in for console
 * input and output line by line.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using Solnevik.Scale;
using Xunit;

namespace Solnevik.Tests;

public class ScaleWorkerTests
{
    /// <summary>
    /// Stdout is read asynchronously before the request is written, so a full output pipe cannot
    /// stall the child. Stderr is drained and ignored, and closing stdin marks the end of the
    /// request.
    /// </summary>
    private static JsonElement RunWorker(string request)
    {
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Solnevik.Scale.Worker.exe"))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(request);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(60000));
        return JsonDocument.Parse(output.Result).RootElement;
    }

    [Fact]
    public void OneShotJobAnswersOneJsonDocumentAndStopsAtTheRouteHere()
    {
        // This address cannot be routed from the test machine, so the worker is expected to stop
        // at the "route" stage with ok false.
        var answer = RunWorker(JsonSerializer.Serialize(new
        {
            action = "preview", address = "192.168.1.87", driverDirectory = "solnevik-bundled-rongta-v1", hardwareAddress = "0A1B2C3D4E5F",
            backupDirectory = "/tmp/backups", current = ScaleTests.Catalogue(ScaleTests.Item(1, "Apple", 100)), approved = (object?)null, labelId = 0,
        }, ScaleExchange.Json));
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("route", answer.GetProperty("stage").GetString());

        // A weight request without an address is refused at the "request" stage, and its message
        // mentions IP.
        var refused = RunWorker("""{"action":"weight","hardwareAddress":"0A1B2C3D4E5F"}""");
        Assert.Equal("request", refused.GetProperty("stage").GetString());
        Assert.Contains("IP", refused.GetProperty("message").GetString());
    }

    /// <summary>Stdin that blocks like the console until the test feeds a line; null ends input.</summary>
    private sealed class LineFeed : TextReader
    {
        /// <summary>
        /// Take blocks until the test adds a line. Adding null ends the input.
        /// </summary>
        public readonly BlockingCollection<string?> Lines = [];
        public override string? ReadLine() => Lines.Take();
    }

    private sealed class LineSink : TextWriter
    {
        public readonly BlockingCollection<string> Lines = [];
        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string? value) => Lines.Add(value!);
        /// <summary>
        /// Waits up to 20 s for one reply line, then parses it as JSON.
        /// </summary>
        public JsonElement Next() => Lines.TryTake(out var line, 20000) ? JsonDocument.Parse(line).RootElement : throw new TimeoutException();
    }

    [Fact]
    public async Task WeightSessionAnswersEachRequestOnOneDeviceUntilStopped()
    {
        using var responder = new Pv2Responder();
        var input = new LineFeed();
        var output = new LineSink();
        int opened = 0;
        var run = Task.Run(() => WeightSessionServer.Run(input, output, request =>
        {
            opened++;
            // The identity delegate always reports the requested hardware address, so the device
            // is accepted.
            return new WeightSessionDevice(request, responder.EndPoint, IPAddress.Loopback, _ => "0A1B2C3D4E5F");
        }));
        string Request(string id) => JsonSerializer.Serialize(new { action = "weight", id, scope = "shop1/device1", address = "192.168.1.87", hardwareAddress = "0A1B2C3D4E5F" }, ScaleExchange.Json);

        input.Lines.Add(Request("w1"));
        var first = output.Next();
        Assert.Equal(("w1", true, 1250), (first.GetProperty("id").GetString(), first.GetProperty("ok").GetBoolean(), first.GetProperty("weightMilli").GetInt32()));
        responder.Weight = "0002.500";
        input.Lines.Add(Request("w2"));
        Assert.Equal(2500, output.Next().GetProperty("weightMilli").GetInt32());
        // Both requests were answered by one device, opened once.
        Assert.Equal(1, opened);

        responder.Garbled = true;
        input.Lines.Add(Request("w3"));
        var failed = output.Next();
        // A garbled reply is answered with ok false under the request's id, and the session keeps
        // running.
        Assert.Equal(("w3", false), (failed.GetProperty("id").GetString(), failed.GetProperty("ok").GetBoolean()));

        input.Lines.Add("""{"action":"stop"}""");
        // "stop" ends Run with exit code 0 and no further output.
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(output.Lines);
    }
}
