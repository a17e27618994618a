/*
 * Starts the desktop app at most once per session: it exits with a notice while an update holds
 * the updater mutex, brings an already running instance forward instead of starting another, then
 * runs the main window and records startup or unhandled crashes.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Solnevik.Update;
using WinFormsApplication=System.Windows.Forms.Application;
namespace Solnevik.Desktop;
internal static class Program
{
    [DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern nint FindWindow(string? className,string windowName);
    [DllImport("user32.dll")]private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")]private static extern bool ShowWindow(nint hwnd,int command);
    [STAThread]private static void Main()
    {
        ApplicationConfiguration.Initialize();
        WinFormsApplication.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        var options=AppOptions.Production;
        using(var update=new Mutex(false,UpdateRunner.MutexName))
        {
            // Zero-wait probe; an abandoned mutex still counts as acquired, and it is released at
            // once since only its availability matters.
            var held=false;try{held=update.WaitOne(0);}catch(AbandonedMutexException){held=true;}
            if(!held){System.Windows.Forms.MessageBox.Show("Solnevik обновляется и откроется автоматически. Дождитесь завершения установки.","Solnevik");return;}
            update.ReleaseMutex();
        }
        // owned is false when another process already holds this name, and that instance is then
        // found by its window title.
        using var instance=new Mutex(true,options.MutexName,out var owned);
        if(!owned)
        {
            var hwnd=FindWindow(null,MainWindow.WindowTitle);
            if(hwnd!=IntPtr.Zero){ShowWindow(hwnd,9);SetForegroundWindow(hwnd);}
            return;
        }
        UpdateRunner.PrunePayloads();
        // Records crashes that reach the AppDomain, such as those on background threads.
        AppDomain.CurrentDomain.UnhandledException+=(_,_)=>
            NativeJournal.Record("native-crash");
        try
        {
            WinFormsApplication.Run(new MainWindow(options));
        }
        catch(Exception e)
        {
            NativeJournal.Record("native-crash");
            ClientLog.Record("start",e,options.DataDirectory);
            System.Windows.Forms.MessageBox.Show(
                "Не удалось открыть Solnevik. Сохранённые данные не удалены.\nПерезагрузите компьютер и откройте Solnevik снова.",
                "Solnevik",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);
        }
    }
}
