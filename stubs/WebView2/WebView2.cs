// Stand-in for Microsoft.Web.WebView2 (the WebView2 control and its browser runtime), which runs only on Windows.
// It renders nothing: each line read from standard input is one message the page would post (a JSON object),
// raised as WebMessageReceived on the UI thread; each message posted to the page is written to standard output
// as one line; a navigation writes one line saying what was loaded.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; }

        public CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }
    }

    public class CoreWebView2
    {
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2()
        {
            var uiContext = SynchronizationContext.Current;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string json = line.Trim();
                    if (json.Length == 0) continue;
                    uiContext.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)), null);
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public void NavigateToString(string html)
        {
            Console.Out.WriteLine("WebView2 stand-in: NavigateToString, " + html.Length + " characters");
        }

        public void Navigate(string uri)
        {
            Console.Out.WriteLine("WebView2 stand-in: Navigate " + uri);
        }

        public void PostWebMessageAsJson(string json)
        {
            Console.Out.WriteLine(json);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
