/*
 * Handles the agent's command line: `pair` checks the server address, pairs with the given code
 * and saves the returned device record; `unpair` forgets it; no arguments runs the agent, and
 * anything else prints usage and exits with 2. The run path recovers interrupted work, then runs
 * the agent either under the Windows service host or in the console until Ctrl+C.
 */
using System.Runtime.InteropServices;

namespace Solnevik.Remote;

/// <summary>
/// Starts the Agent: as the Windows service when the service manager started it, otherwise in the terminal until
/// Ctrl+C. `pair &lt;server&gt; &lt;code&gt;` pairs this machine with a shop, `unpair` forgets the pairing.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // A UTF8Encoding built with false writes no byte order mark, so Cyrillic output starts
        // cleanly.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        var state = new AgentState(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solnevik", "Remote"), new DpapiProtector());
        var log = new LocalLog(Path.Combine(state.Root, "agent.log"));
        var identity = new AgentIdentity(typeof(Program).Assembly.GetName().Version!.ToString(3), RuntimeInformation.OSDescription, Environment.MachineName);
        using var http = new HttpClient();
        // Every RemoteApi shares the one HttpClient above; only the server address differs.
        Func<Uri, RemoteApi> apiFor = server => new RemoteApi(http, server);
        switch (args)
        {
            case ["pair", var server, var code]:
                try
                {
                    var uri = RemoteApi.CheckServer(server);
                    var paired = apiFor(uri).Pair(code, identity, CancellationToken.None).GetAwaiter().GetResult();
                    state.SaveDevice(new AgentState.Device(paired.DeviceId, paired.Token, paired.BusinessId, paired.ShopId, paired.ShopName, paired.Name, uri.ToString()));
                    Console.WriteLine($"Привязано: {paired.Name}, магазин «{paired.ShopName}».");
                    return 0;
                }
                catch (ApiException error) { Console.Error.WriteLine($"Сервер отказал ({error.Code}): {error.Message}"); }
                catch (ArgumentException error) { Console.Error.WriteLine(error.Message); }
                catch (Exception error) { Console.Error.WriteLine("Привязка не сохранена: " + error.GetType().Name + ": " + error.Message); }
                // Exit code 1 means the pairing was not saved, whichever error was caught.
                return 1;
            case ["unpair"]:
                state.ForgetDevice();
                Console.WriteLine("Привязка удалена.");
                return 0;
            case []:
                break;
            default:
                Console.Error.WriteLine("Использование: Solnevik.Remote [pair <адрес сервера> <код> | unpair]");
                return 2;
        }
        var agent = new Agent(apiFor, state, new AgentExecutor(), log, identity);
        Func<CancellationToken, Task> work = async token =>
        {
            // Interrupted work is recovered and logged before the agent starts polling.
            log.Write("recovered", state.RecoverInterrupted());
            await agent.Run(token);
        };
        // When ServiceHost.Run returns false, or on other platforms, control falls through to
        // console mode.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && ServiceHost.Run(work)) return 0;
        using var stop = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the token stops the work instead of killing
        // it.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine("Solnevik Remote работает в терминале. Ctrl+C — остановить.");
        var running = Task.Run(() => work(stop.Token));
        string? shown = null;
        // The task is polled once a second, and the status is printed only when it changes.
        while (!running.Wait(1000))
            if (agent.Status != shown) Console.WriteLine("Состояние: " + (shown = agent.Status));
        return 0;
    }
}
