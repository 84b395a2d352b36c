// Stand-in for the WebView2 runtime, a Chromium engine that does not run under Mono: a plain control with only
// the members FentaVex's MainForm uses. It loads documents as the runtime would and plays the page's part
// through standard input and output: a line starting with { is a message from the page, any other line a URL
// the page loads; every load prints "load <status> <content-type> <bytes> <uri>", every message to the page its JSON.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Does nothing here; the WebView2 library uses this path to find its loader DLL.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        // Fails as on a PC without the runtime when WEBVIEW2_MISSING is set.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (Environment.GetEnvironmentVariable("WEBVIEW2_MISSING") != null)
                return Task.FromException<CoreWebView2Environment>(new FileNotFoundException("WebView2 runtime not found"));
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    /// <summary>
    /// All of these default to false and change nothing in this stub; in the runtime most of them
    /// default to true and act on the page.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public sealed class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        internal string Headers;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string WebMessageAsJson { get; internal set; } }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2
    {
        readonly Control host;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<Regex> filters = new List<Regex>();
        Thread page;

        internal CoreWebView2(Control host, CoreWebView2Environment env) { this.host = host; Environment = env; }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        /// <summary>
        /// accessKind is ignored here; the runtime uses it to decide what other origins may load
        /// from the folder.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            // resourceContext is ignored: any URL the pattern matches is raised, whatever kind of
            // resource it is.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        // One line each: a raw line break in JSON is only whitespace.
        public void PostWebMessageAsJson(string webMessageAsJson) { Console.WriteLine(webMessageAsJson.Replace("\r", "").Replace("\n", "")); }

        /// <summary>
        /// NavigationStarting is raised and the document is loaded before Navigate returns; the
        /// runtime does both after the call has returned.
        /// </summary>
        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            Source = uri;
            host.Invalidate();
            Load(uri);
            if (page != null) return;
            page = new Thread(Play) { IsBackground = true, Name = "page" };
            page.Start();
        }

        // The page: each line of standard input is raised on the UI thread, as the runtime raises its events.
        void Play()
        {
            for (string ln; (ln = Console.ReadLine()) != null; )
            {
                string l = ln.Trim();
                if (l.Length == 0) continue;
                if (l.StartsWith("{"))
                    host.BeginInvoke((Action)(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = l })));
                else host.BeginInvoke((Action)(() => Load(l)));
            }
        }

        // From a mapped folder, else through WebResourceRequested when a filter matches, else 404.
        void Load(string uri)
        {
            var r = new CoreWebView2WebResourceResponse { StatusCode = 404, Headers = "" };
            var u = new Uri(uri);
            string folder;
            if (folders.TryGetValue(u.Host, out folder))
            {
                string f = Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                if (File.Exists(f))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    r.StatusCode = 200;
                    r.Content = File.OpenRead(f);
                    r.Headers = "Content-Type: " + (ext == ".html" ? "text/html" : ext == ".js" ? "application/javascript" : ext == ".css" ? "text/css" : "application/octet-stream");
                }
            }
            else if (filters.Any(x => x.IsMatch(uri)))
            {
                var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                WebResourceRequested?.Invoke(this, e);
                if (e.Response != null) r = e.Response;
            }
            var body = new MemoryStream();
            if (r.Content != null) using (r.Content) r.Content.CopyTo(body);
            var type = Regex.Match(r.Headers ?? "", @"Content-Type:\s*([^;\r\n]+)", RegexOptions.IgnoreCase);
            Console.WriteLine("load " + r.StatusCode + " " + (type.Success ? type.Groups[1].Value.Trim() : "-") + " " + body.Length + " " + uri);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.FromResult(0);
        }

        // Paints the address it shows, so a screenshot tells it from an empty window.
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, CoreWebView2 == null ? "" : CoreWebView2.Source, Font, new Point(12, 12), Color.FromArgb(226, 145, 63));
        }
    }
}
