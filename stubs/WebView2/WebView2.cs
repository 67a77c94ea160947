// Stand-in for the WebView2 browser, whose runtime runs on Windows only: just the members that
// Form1 calls. It renders nothing: Navigate fetches the page with WebClient, takes its <title> and
// shows the address and the title as plain text on the control.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsScriptEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 control;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public string DocumentTitle { get; private set; }

        /// <summary>Returns at once; the page loads in the background and the control's
        /// NavigationCompleted follows on the calling (UI) thread. Task.Yield queues the rest on
        /// that thread, so the event never comes before Navigate's caller has run on.</summary>
        public async void Navigate(string uri)
        {
            await Task.Yield();
            DocumentTitle = await Task.Run(() => FetchTitle(uri));
            control.ShowPage(uri, DocumentTitle);
        }

        private static string FetchTitle(string uri)
        {
            try
            {
                string page = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(uri);
                Match title = Regex.Match(page, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : uri;
            }
            catch (WebException)
            {
                return uri;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label page = new Label { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White };

        public WebView2()
        {
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = CoreWebView2 ?? new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void ShowPage(string uri, string title)
        {
            page.Text = uri + Environment.NewLine + title;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }
    }
}
