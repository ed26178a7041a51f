// Stand-in for the Microsoft.Web.WebView2 package, built instead of it everywhere but Windows: the
// real control needs Edge's WebView2 runtime and user32, which Mono lacks. It renders nothing; it
// fetches a page over HTTP and shows its text and links, with only the members that MainForm uses.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Like the real control, works only on the UI thread; elsewhere the task faults.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (InvokeRequired)
            {
                return Task.FromException(new InvalidOperationException("EnsureCoreWebView2Async must be called on the UI thread."));
            }
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Creates the user-data folder as the real runtime does; when that fails the task faults.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.Run(delegate
            {
                if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly Regex Anchor = new Regex(
            "<a\\s([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Href = new Regex("href\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        private static readonly Regex Tag = new Regex("<[^>]*>");

        private readonly Control host;

        public CoreWebView2(Control host)
        {
            this.host = host;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>
        /// Fetches the page off the UI thread, then shows its text and a LinkLabel for each link;
        /// a page that can't be fetched shows the error's text.
        /// </summary>
        public void Navigate(string uri)
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            client.DownloadStringTaskAsync(uri).ContinueWith(delegate(Task<string> t)
            {
                host.BeginInvoke(new Action(delegate
                {
                    Show(uri, t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result);
                }));
            });
        }

        private void Show(string pageUri, string html)
        {
            FlowLayoutPanel page = new FlowLayoutPanel();
            page.Dock = DockStyle.Fill;
            page.FlowDirection = FlowDirection.TopDown;
            page.AutoScroll = true;
            page.BackColor = System.Drawing.Color.White;

            Label text = new Label();
            text.AutoSize = true;
            text.Text = WebUtility.HtmlDecode(Tag.Replace(html, " ")).Trim();
            page.Controls.Add(text);

            foreach (Match a in Anchor.Matches(html))
            {
                Match href = Href.Match(a.Groups[1].Value);
                if (!href.Success) continue;
                string target = new Uri(new Uri(pageUri), WebUtility.HtmlDecode(href.Groups[1].Value)).AbsoluteUri;
                bool blank = a.Groups[1].Value.Contains("target=\"_blank\"");
                LinkLabel link = new LinkLabel();
                link.AutoSize = true;
                link.Text = WebUtility.HtmlDecode(Tag.Replace(a.Groups[2].Value, "")).Trim();
                link.LinkClicked += delegate
                {
                    if (blank && NewWindowRequested != null)
                    {
                        NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target });
                    }
                };
                page.Controls.Add(link);
            }

            host.Controls.Clear();
            host.Controls.Add(page);
        }
    }
}
