// Stand-in for the WebView2 browser control, a renderer that cannot run here: a plain Control with
// only the members the desktop calls. Navigate GETs the page; PostWebMessageAsJson POSTs the message
// to the page's URL and raises WebMessageReceived with the reply; ExecuteScriptAsync returns "null";
// PrintAsync writes the document to the Printer folder under the user-data folder.
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Hosts a CoreWebView2 that the first EnsureCoreWebView2Async call creates, bound to the
    /// caller's synchronization context. ZoomFactor is only stored and changes nothing, unlike in
    /// WebView2.
    /// </summary>
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public double ZoomFactor { get; set; } = 1;
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            environment ??= await CoreWebView2Environment.CreateAsync();
            // When no context is current, events are posted to thread-pool threads, not to the UI
            // thread that WebView2 raises them on.
            CoreWebView2 ??= new CoreWebView2(environment, SynchronizationContext.Current ?? new SynchronizationContext());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>The browser arguments are taken and left unused: there is no browser process to start.</summary>
    public sealed class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) { }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        public string UserDataFolder { get; }

        /// <summary>
        /// browserExecutableFolder is ignored, since there is no browser to locate.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2")));

        public CoreWebView2PrintSettings CreatePrintSettings() => new();
    }

    public sealed class CoreWebView2PrintSettings
    {
        public string? PrinterName { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; } = true;
        public bool ShouldPrintBackgrounds { get; set; }
    }

    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool success) : EventArgs
    {
        public bool IsSuccess { get; } = success;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
    }

    public sealed class CoreWebView2
    {
        private readonly HttpClient http = new();
        private readonly SynchronizationContext ui;
        private string? document;

        internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui) =>
            (Environment, this.ui) = (environment, ui);

        public CoreWebView2Environment Environment { get; }
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        public async void Navigate(string uri)
        {
            Source = uri;
            bool success;
            try
            {
                document = await http.GetStringAsync(uri);
                success = true;
            }
            catch
            {
                success = false;
            }
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        public void NavigateToString(string html)
        {
            Source = "about:blank";
            document = html;
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(true));
        }

        /// <summary>The page's reply to a POST of the message is raised as the page's own message; a
        /// connection failure stands for a renderer that exited.</summary>
        public async void PostWebMessageAsJson(string json)
        {
            var source = Source;
            try
            {
                using var response = await http.PostAsync(source, new StringContent(json, Encoding.UTF8, "application/json"));
                var reply = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode && reply.Trim().Length > 0)
                    Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(source, reply));
            }
            catch (HttpRequestException)
            {
                Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs());
            }
        }

        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");

        /// <summary>
        /// The print settings, printer name included, are ignored, and only an IOException reports
        /// the printer as unavailable.
        /// </summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings settings)
        {
            try
            {
                var printer = Path.Combine(Environment.UserDataFolder, "Printer");
                Directory.CreateDirectory(printer);
                File.WriteAllText(Path.Combine(printer, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".html"), document ?? "");
                return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
            }
            catch (IOException)
            {
                return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
            }
        }

        internal void Close() => http.Dispose();

        private void Raise<T>(EventHandler<T>? handler, T args) where T : EventArgs =>
            ui.Post(_ => handler?.Invoke(this, args), null);
    }
}
