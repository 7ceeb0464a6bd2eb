// Stand-in for WebView2, whose runtime is Windows-only: it renders nothing; each line on standard
// input is a message from the page at the last Navigate address, each one to it a line out.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string exe, string profile)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled, IsStatusBarEnabled;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source, Text;
        public string TryGetWebMessageAsString() => Text;
    }

    public class CoreWebView2
    {
        private readonly SynchronizationContext ui = SynchronizationContext.Current;
        private string url;
        public CoreWebView2Settings Settings = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Task AddScriptToExecuteOnDocumentCreatedAsync(string js) => Task.CompletedTask;

        public void Navigate(string uri)
        {
            // Once there is a page, its messages are raised on the UI thread.
            if (url == null)
                new Thread(() =>
                {
                    for (string s; (s = Console.In.ReadLine()) != null;)
                    {
                        var m = new CoreWebView2WebMessageReceivedEventArgs { Text = s };
                        ui.Post(_ => { m.Source = url; WebMessageReceived?.Invoke(this, m); }, null);
                    }
                }) { IsBackground = true }.Start();
            url = uri;
        }

        public void PostWebMessageAsJson(string json) => Console.Out.WriteLine(json);
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Core.CoreWebView2 CoreWebView2;

        public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment env)
            => Task.FromResult(CoreWebView2 = CoreWebView2 ?? new Core.CoreWebView2());
    }
}
