/*
 * Runs the process as a Windows service and lets other code query, stop, start or restart a named
 * service through the Service Control Manager. Run hands ServiceMainEntry to the dispatcher, which
 * registers Handler, reports start-pending and then running, and blocks on the supplied work until
 * it ends. Handler and ServiceMainEntry share the static handle, the status record and the single
 * stop token, so a stop or shutdown control cancels the work ServiceMainEntry is waiting on. State
 * and Control open their handles through Open and close both in a finally block.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Solnevik.Remote;

/// <summary>
/// Запуск узла как службы Windows и управление службами через SCM.
/// </summary>
internal static class ServiceHost
{
    /// <summary>
    /// The same name goes into the dispatch table and into handler registration.
    /// </summary>
    public const string Name = "SolnevikRemote";

    private static IntPtr handle;
    /// <summary>
    /// Kept between reports so CheckPoint can grow across pending states, and so Interrogate can
    /// resend the last reported status unchanged.
    /// </summary>
    private static Native.SERVICE_STATUS status;
    /// <summary>
    /// Created once and never reset, so a single stop request cancels the work for the rest of the
    /// process.
    /// </summary>
    private static readonly CancellationTokenSource stop = new();
    private static Func<CancellationToken, Task>? body;
    // Делегаты должны жить всё время работы: нативный код держит на них
    // указатели, и сборщик мусора не должен их убрать.
    private static Native.ServiceMain? mainDelegate;
    private static Native.HandlerEx? handlerDelegate;
    private const int SC_MANAGER_CONNECT = 0x0001;
    private const int SERVICE_QUERY_STATUS = 0x0004;
    private const int SERVICE_START = 0x0010;
    private const int SERVICE_STOP = 0x0020;

    public static bool Run(Func<CancellationToken, Task> work)
    {
        body = work;
        mainDelegate = ServiceMainEntry;
        handlerDelegate = Handler;
        var table = new Native.SERVICE_TABLE_ENTRY[]
            { new() { Name = Name, Proc = Marshal.GetFunctionPointerForDelegate(mainDelegate) }, default };
        // StartServiceCtrlDispatcher blocks until every service in the table has stopped, so true
        // comes back only after ServiceMainEntry has finished.
        if (Native.StartServiceCtrlDispatcher(table)) return true; // завершилась штатно
        int error = Marshal.GetLastWin32Error();
        if (error == 1063)
            return false; // запущено не службой (обычный пуск из терминала)
        throw new Win32Exception(error);
    }

    private static void Report(int state, int exitCode = 0, int waitHint = 0)
    {
        status.Type = Native.SERVICE_WIN32_OWN_PROCESS;
        status.State = state;
        status.ExitCode = exitCode;
        status.WaitHint = waitHint;
        // Pending and stopped states accept no controls.
        status.Accepted = state == Native.SERVICE_RUNNING ? Native.SERVICE_ACCEPT_STOP | Native.SERVICE_ACCEPT_SHUTDOWN : 0; // стоп+выключение принимаем только в Running
        // Example: start-pending reports CheckPoint 1, running resets it to 0, and a later
        // stop-pending reports 1 again.
        status.CheckPoint = state is Native.SERVICE_STOPPED or Native.SERVICE_RUNNING ? 0 : status.CheckPoint + 1;
        Native.SetServiceStatus(handle, ref status);
    }

    private static int Handler(int control, int eventType, IntPtr data, IntPtr context)
    {
        if (control is Native.SERVICE_CONTROL_STOP or Native.SERVICE_CONTROL_SHUTDOWN)
        {
            // Stop-pending is reported before cancelling, so the SCM sees the pending state while
            // the work is still winding down.
            Report(Native.SERVICE_STOP_PENDING, 0, 15000); // SCM увидит новый checkpoint
            stop.Cancel();
        }
        else if (control == Native.SERVICE_CONTROL_INTERROGATE) // вернуть текущий статус
            Native.SetServiceStatus(handle, ref status);
        return 0;
    }

    private static void ServiceMainEntry(int argc, IntPtr argv)
    {
        handle = Native.RegisterServiceCtrlHandlerEx(Name, Marshal.GetFunctionPointerForDelegate(handlerDelegate!), IntPtr.Zero);
        Report(Native.SERVICE_START_PENDING, 0, 10000); // работа должна начаться до waitHint
        // The work runs on the thread pool so Running can be reported at once instead of after the
        // body finishes.
        var running = Task.Run(() => body!(stop.Token));
        Report(Native.SERVICE_RUNNING, 0, 0);
        int exit = 0;
        // Cancellation keeps exit at 0, while any other exception from the work sets exit to 1064.
        try { running.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        catch { exit = 1064; }
        // Работа завершилась без запроса остановки: сообщаем SCM об аварийной
        // остановке (1067 или код ошибки) и выходим с ненулевым кодом.
        if (!stop.IsCancellationRequested)
        {
            Report(Native.SERVICE_STOPPED, exit == 0 ? 1067 : exit);
            Environment.Exit(1);
        }
        Report(Native.SERVICE_STOPPED, exit); // остановка по запросу: чистая остановка
    }

    /// <summary>Состояние службы по SCM (для диагностики).</summary>
    public static string State(string name)
    {
        // If the manager or the service cannot be opened, this throws a Win32Exception from Open
        // rather than returning "unknown".
        var (manager, service) = Open(name, SERVICE_QUERY_STATUS);
        try
        {
            return Native.QueryServiceStatus(service, out var status) ? StateName(status.State) : "unknown";
        }
        finally
        {
            Native.CloseServiceHandle(service);
            Native.CloseServiceHandle(manager);
        }
    }

    private static string StateName(int state) => state switch
    {
        1 => "stopped",
        2 => "start-pending",
        3 => "stop-pending",
        4 => "running",
        5 => "continue-pending",
        6 => "pause-pending",
        7 => "paused",
        _ => "unknown",
    };

    private static (IntPtr Manager, IntPtr Service) Open(string name, int access)
    {
        var manager = Native.OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) throw new Win32Exception();
        var service = Native.OpenService(manager, name, access);
        if (service == IntPtr.Zero)
        {
            // The exception is built before CloseServiceHandle so it captures the OpenService
            // error and not one left by the close.
            var error = new Win32Exception();
            Native.CloseServiceHandle(manager);
            throw error;
        }
        return (manager, service);
    }

    /// <summary>
    /// Остановка и/или запуск именно службы Windows (не процессов, которые она
    /// сейчас ведёт), с ожиданием перехода по SCM с последующим статусом.
    /// </summary>
    public static async Task<string> Control(string name, string action, CancellationToken cancel)
    {
        var (manager, service) = Open(name, SERVICE_QUERY_STATUS | SERVICE_START | SERVICE_STOP);
        try
        {
            // If the status query fails, the stop step is skipped, and a restart still goes on to
            // the start step.
            if (action is "stop" or "restart" && Native.QueryServiceStatus(service, out var status) && status.State != Native.SERVICE_STOPPED)
            {
                if (!Native.ControlService(service, Native.SERVICE_CONTROL_STOP, out _))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != 1062 /*NOT_ACTIVE*/) throw new OperationFailed("Не удалось остановить: " + new Win32Exception(error).Message);
                }
                // A restart waits here for STOPPED, so StartService below runs only after the stop
                // has finished.
                await WaitState(service, name, Native.SERVICE_STOPPED, cancel);
            }
            if (action is "start" or "restart")
            {
                if (!Native.StartService(service, 0, IntPtr.Zero))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != 1056 /*ALREADY_RUNNING*/) throw new OperationFailed("Не удалось запустить: " + new Win32Exception(error).Message);
                }
                await WaitState(service, name, Native.SERVICE_RUNNING, cancel);
            }
            // An action other than stop, start or restart skips both steps and only reports the
            // current state.
            return Native.QueryServiceStatus(service, out var final) ? StateName(final.State) : "unknown";
        }
        finally
        {
            Native.CloseServiceHandle(service);
            Native.CloseServiceHandle(manager);
        }
    }

    private static async Task WaitState(IntPtr service, string name, int target, CancellationToken cancel)
    {
        // 120 polls at 500 ms give the 60 s limit named in the message, and a cancelled token ends
        // the wait early by throwing from Task.Delay.
        for (int i = 0; i < 120; i++)
        {
            if (Native.QueryServiceStatus(service, out var status) && status.State == target) return;
            await Task.Delay(500, cancel);
        }
        throw new OperationFailed($"Служба {name} не перешла в состояние {StateName(target)} за 60 с");
    }
}
