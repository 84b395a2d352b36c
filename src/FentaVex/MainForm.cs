/*
 * Hosts the launcher's HTML interface in a borderless WebView2 window and connects it to native
 * actions. The page sends JSON messages carrying an id, a method and args. OnMessage sends "api"
 * fetches to the thread pool, checked against a whitelist, and passes every other method to
 * Dispatch; Reply answers with the same id, and Post pushes unrequested events such as update
 * progress. Dispatch reads and writes the game's settings and the launcher's preferences under the
 * current user's registry, drives the Updater, starts the game and shows tray balloons. One base
 * URL, read from Launcher.ini, serves the updater, the api bridge and the links.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FentaVex
{
    /// <summary>
    /// Only one instance of this form exists per process, and it owns the tray icon, the web view
    /// and the updater. Closing the form cancels any update in progress.
    /// </summary>
    sealed class MainForm : Form
    {
        /// <summary>
        /// Used as the server root unless Launcher.ini in the game folder supplies a Base= line; it
        /// must end in a slash because paths are appended directly.
        /// </summary>
        const string DefaultBase = "https://game-portal.example/";
        /// <summary>
        /// This host name is never resolved on the network: the web view maps it either to a folder
        /// on disk or to the exe's embedded resources, and navigation is locked to it.
        /// </summary>
        const string UiHost = "launcher.fentavex";
        const string GameKey = @"SOFTWARE\Webzen\Mu\Config";
        const string OwnKey = @"SOFTWARE\FentaVex";

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int wp, int lp);
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        readonly Options opt;
        readonly Updater updater;
        /// <summary>
        /// Assigned in the constructor from Launcher.ini, then read by the updater, the api bridge
        /// and the "open" links, so all of them hit the same server.
        /// </summary>
        readonly string baseUrl = DefaultBase;
        readonly WebView2 web = new WebView2();
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// The length limit is lifted so that large API responses can be validated and large
        /// preference blobs deserialized without the serializer throwing.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Decides whether minimize hides the window to the tray. It stays true until prefs.load or
        /// prefs.save reads a boolean "tray" value.
        /// </summary>
        bool trayPref = true;
        public string Fallback;          // set when WebView2 could not be started

        public MainForm(Options options)
        {
            opt = options;
            Text = "FentaVex";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(7, 8, 13);

            // Scaling is done in code: the window is sized from the monitor's DPI once it loads.
            // The icon is pulled from the exe file, which carries every resolution.
            AutoScaleMode = AutoScaleMode.None;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            string ini = Path.Combine(opt.GameDir, "Launcher.ini");
            if (File.Exists(ini))
                foreach (string ln in File.ReadAllLines(ini))
                    if (ln.StartsWith("Base="))
                        baseUrl = ln.Substring(5).Trim().TrimEnd('/') + "/";

            // The progress callback can arrive off the UI thread; Post marshals it to the web view
            // by itself, so the callback needs no Invoke of its own.
            updater = new Updater(opt.GameDir, baseUrl, opt.DryRun, d => {
                Post("update", d);
                string ph = Convert.ToString(d["phase"]);
                // A finished run is written down wherever the caller asked, so an outside check can
                // see it without reading the window.
                if (opt.ResultFile != null && (ph == "done" || ph == "error"))
                    try { File.WriteAllText(opt.ResultFile, json.Serialize(d)); } catch { }
            });
            updater.NoSelfUpdate = opt.NoSelfUpdate;
            // Closing goes through BeginInvoke so the updater can ask for it from any thread; if
            // the window is already gone, the failure is ignored.
            updater.Restart = () => { try { BeginInvoke((Action)Close); } catch { } };

            // A second copy was launched. It could not put its window in front of ours (Windows only
            // grants that to the foreground process), so it asked us instead. Wait for that and bring
            // the window up.
            if (opt.ShowSignal != null)
                new Thread(() => {
                    // WaitOne uses a one-second timeout so the loop checks IsDisposed at least
                    // once a second and the thread ends soon after the form goes away.
                    while (!IsDisposed) {
                        // A failed wait, such as a closed handle, or a failed BeginInvoke after
                        // the window handle is destroyed, ends the thread instead of spinning.
                        try { if (!opt.ShowSignal.WaitOne(1000)) continue; } catch { break; }
                        try { BeginInvoke((Action)Restore); } catch { break; }
                    }
                }) { IsBackground = true, Name = "show" }.Start();

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = BackColor;
            Controls.Add(web);

            // The tray icon reuses the icon taken from the exe, so it has the same fallback when
            // that extraction failed.
            tray.Icon = Icon;
            tray.Text = "FentaVex";
            tray.Visible = true;
            tray.DoubleClick += delegate { Restore(); };
            tray.BalloonTipClicked += delegate { Restore(); };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Launcher", null, delegate { Restore(); });
            menu.Items.Add("New Window", null, delegate { NewWindowFromTray(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, delegate { Close(); });
            tray.ContextMenuStrip = menu;

            // Sizing, rounding the corners, the shortcut and the web view all wait for Load
            // because they need a real window handle.
            Load += async delegate {
                // Mono's Windows Forms has no DeviceDpi (per-monitor DPI): the screen's DPI stands in there.
                var dpi = typeof(Control).GetProperty("DeviceDpi");
                // For example, at 144 dpi s is 1.5, which gives a client area of 1680x990.
                float s = (dpi != null ? (int)dpi.GetValue(this) : CreateGraphics().DpiX) / 96f;
                // 1120x660 at 96 dpi, scaled to the monitor's DPI.
                ClientSize = new Size((int)Math.Round(1120 * s), (int)Math.Round(660 * s));
                // The form is centred again because the resize above moved its centre away from
                // the one set by StartPosition.
                CenterToScreen();
                // Attribute 33 is the corner preference; 2 asks Windows 11 for round corners.
                int round = 2;
                try { DwmSetWindowAttribute(Handle, 33, ref round, 4); } catch { }
                // The shortcut is attempted before the web view is awaited, so it does not depend
                // on WebView2 being present.
                MakeShortcut();
                await InitWeb();
            };
            // The tray icon is hidden explicitly so no stale icon lingers in the notification area
            // after exit.
            FormClosed += delegate { tray.Visible = false; updater.Cancel(); };
        }

        // A drop shadow for the borderless window, and a minimize box so the taskbar can minimize it.
        protected override CreateParams CreateParams
        {
            get { var p = base.CreateParams; p.ClassStyle |= 0x00020000; p.Style |= 0x00020000; return p; }
        }

        // ----------------------------- WebView2 ------------------------------------------

        async Task InitWeb()
        {
            // Stays null outside dev mode; the null choice below then serves the embedded copy.
            string ui = null;
            try
            {
                // Dev mode serves the UI from disk instead of the copy embedded in the exe.
                if (opt.Dev) ui = FindUi();
                // The loader DLL is looked up next to the launcher first; if that cannot be set,
                // the default lookup is used.
                try { CoreWebView2Environment.SetLoaderDllFolderPath(Bootstrap.AppDir); } catch { }
                string udf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "FentaVex", "WebView2");
                // A null browser folder selects the installed runtime; the user data folder sits
                // under LocalAppData so the exe folder needs no write access.
                var env = await CoreWebView2Environment.CreateAsync(null, udf);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception)
            {
                // Every exception from the block above ends here, including FindUi's in dev mode.
                // Fallback is set before Close so it can be read once the form has closed.
                Fallback = "Microsoft WebView2 is not installed on this PC.";
                Close();
                return;
            }

            var core = web.CoreWebView2;
            // Context menus, dev tools and browser shortcut keys such as reload are on only in dev
            // mode.
            core.Settings.AreDefaultContextMenusEnabled = opt.Dev;
            core.Settings.AreDevToolsEnabled = opt.Dev;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = opt.Dev;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;

            // With the folder mapping, Deny stops pages from other origins from reading the mapped
            // files.
            if (ui != null) core.SetVirtualHostNameToFolderMapping(UiHost, ui,
                                CoreWebView2HostResourceAccessKind.Deny);
            else ServeEmbeddedUi(core);
            // Only our UI origin may navigate.
            core.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith("https://" + UiHost + "/")) e.Cancel = true; };
            // Pop-up windows are swallowed; external pages open through the "open" bridge method
            // and the system browser instead.
            core.NewWindowRequested += (s, e) => { e.Handled = true; };
            core.WebMessageReceived += OnMessage;
            // The demo query lets the page know it runs in simulate mode.
            core.Navigate("https://" + UiHost + "/index.html" + (opt.Simulate ? "?demo=1" : ""));
        }

        // The UI rides inside the exe as assembly resources; dev mode serves ui\ from disk instead.
        void ServeEmbeddedUi(CoreWebView2 core)
        {
            // The case-insensitive map from request path to resource name is built once and
            // captured by the request handler.
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in asm.GetManifestResourceNames())
            {
                string f = n.Replace('\\', '/');
                // A resource named "ui/css/app.css", or "ui\css\app.css", is stored under the
                // request path "/css/app.css"; names outside ui/ are ignored.
                if (f.StartsWith("ui/")) names[f.Substring(2)] = n;
            }
            if (!names.ContainsKey("/index.html"))
                throw new FileNotFoundException("the launcher UI is missing from the exe");

            // Served by path; anything not embedded gets a 404.
            core.AddWebResourceRequestedFilter("https://" + UiHost + "/*", CoreWebView2WebResourceContext.All);
            // Each request under the UI host is answered here, so nothing under that host ever
            // reaches the network.
            core.WebResourceRequested += (s, e) =>
            {
                string p;
                // The path is URL-decoded, so "/my%20file.png" looks up "/my file.png". A URI that
                // cannot be parsed becomes "", which is never a key, and so gets a 404.
                try { p = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath); }
                catch { p = ""; }
                string resource;
                if (!names.TryGetValue(p, out resource))
                { e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }

                // The whole resource is copied into a memory stream so the response owns its data
                // after the resource stream is disposed.
                var ms = new MemoryStream();
                using (var s2 = asm.GetManifestResourceStream(resource)) s2.CopyTo(ms);
                ms.Position = 0;
                e.Response = core.Environment.CreateWebResourceResponse(ms, 200, "OK",
                    "Content-Type: " + Mime(p) + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
            };
        }

        /// <summary>
        /// Maps a lowercased file extension to a Content-Type; an unknown extension falls back to
        /// octet-stream, and the nosniff header keeps the browser from guessing otherwise.
        /// </summary>
        static string Mime(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js":   return "application/javascript; charset=utf-8";
                case ".css":  return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".webp": return "image/webp";
                case ".png":  return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".svg":  return "image/svg+xml";
                case ".ico":  return "image/x-icon";
                case ".woff2": return "font/woff2";
                default:      return "application/octet-stream";
            }
        }

        /// <summary>
        /// Walks up from the exe's folder, checking at most six levels for ui\index.html, so that a
        /// build output folder finds the source tree's ui folder.
        /// </summary>
        string FindUi()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            for (int i = 0; i < 6 && d != null; i++)
            {
                string u = Path.Combine(d, "ui");
                if (File.Exists(Path.Combine(u, "index.html"))) return u;
                // The trailing separator is trimmed so GetDirectoryName returns the parent instead
                // of the same folder. At a drive root it returns null, which ends the loop.
                d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            }
            throw new FileNotFoundException("ui\\index.html was not found next to the launcher");
        }

        /// <summary>
        /// Sends an unrequested event to the page as {"event":...,"data":...}. It is safe to call
        /// from any thread, and it does nothing once the form is disposed or before the web view
        /// exists.
        /// </summary>
        void Post(string evt, Dictionary<string, object> data)
        {
            string msg = "{\"event\":" + json.Serialize(evt) + ",\"data\":" + json.Serialize(data) + "}";
            if (IsDisposed) return;
            try { BeginInvoke((Action)(() => { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(msg); })); }
            catch { }
        }

        /// <summary>
        /// Answers a bridge call. resultJson must already be JSON text because it is inserted
        /// unescaped; for example (7, true, null, null) gives {"id":7,"ok":true,"result":null}.
        /// </summary>
        void Reply(object id, bool ok, string resultJson, string error)
        {
            // A failure carries an "error" string instead of "result"; a null error becomes the
            // text "error".
            string msg = "{\"id\":" + json.Serialize(id) + ",\"ok\":" + (ok ? "true" : "false") +
                (ok ? ",\"result\":" + (resultJson ?? "null") : ",\"error\":" + json.Serialize(error ?? "error")) + "}";
            if (IsDisposed) return;
            try { BeginInvoke((Action)(() => { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(msg); })); }
            catch { }
        }

        // ------------------------- bridge methods -----------------------------------------

        static readonly Dictionary<string,string> Links = new Dictionary<string,string>
        {
            { "website",  ""                  },
            { "discord",  "https://discord.gg/example" },
            { "patchnotes", "https://discord.com/channels/000000000000000000/000000000000000000" },
            { "rankings", "rankings" },
            { "guilds",   "rankings?b=top-guilds" },
        };

        /// <summary>
        /// Request paths the page may fetch through the "api" method, relative to baseUrl; every
        /// pattern is anchored at both ends, so "api/status" passes but "api/status/x" does not.
        /// </summary>
        static readonly Regex[] ApiAllowed = new Regex[]
        {
            new Regex(@"^api/(status|events|guilds|castle|boards)$"),
            new Regex(@"^api/board/[a-z0-9-]+$"),
            new Regex(@"^data/(news|changelog)\.json$"),
        };

        /// <summary>
        /// The registry value names settings.load returns and settings.save accepts; any other key
        /// from the page is ignored.
        /// </summary>
        static readonly HashSet<string> SettingKeys = new HashSet<string>
        {
            "Resolution","MaxFPS","ViewRange","AntiAliasing","VolumeLevel","MusicVolume","WindowMode","VSync",
            "Bloom","Fog","Shadows","UiUpscale","CpuOptimize",
            "DisplayMode","SafeRender","RenderAllEffects","RenderTransparent","RenderWings",
            "RenderRecovery","OptimizeSkills","MonsterHP","ShowNicknames","BuffIconView",
            "ChatSysLog","MusicOnOff",
        };

        /// <summary>
        /// WebView2 raises this on the UI thread. A message that is not a JSON object is dropped
        /// without a reply, so the page's pending call never resolves.
        /// </summary>
        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string,object> msg;
            try { msg = json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson); }
            catch { return; }
            // The id is echoed back as received, so the page can match each reply to its request,
            // whether it sent a number or a string.
            object id = msg.ContainsKey("id") ? msg["id"] : null;
            string method = msg.ContainsKey("method") ? Convert.ToString(msg["method"]) : "";
            var args = msg.ContainsKey("args") ? msg["args"] as Dictionary<string,object> : null;
            if (args == null) args = new Dictionary<string,object>();

            if (method == "api")
            {
                string path = Arg(args, "path");
                // The HTTP fetch blocks, so it runs on the thread pool; Reply marshals the answer
                // back to the UI thread. A missing path arrives as "" and fails the whitelist.
                ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        bool ok = false;
                        foreach (var re in ApiAllowed) if (re.IsMatch(path)) ok = true;
                        if (!ok) throw new Exception("path not allowed");
                        string s = Http.GetString(baseUrl + path);
                        // A body that is not valid JSON throws here and becomes an error reply,
                        // because Reply would otherwise splice broken text into the message.
                        json.DeserializeObject(s); // validate before handing it to JS
                        Reply(id, true, s, null);
                    } catch (Exception ex) { Reply(id, false, null, ex.Message); }
                });
                return;
            }

            // All other methods run synchronously on the UI thread, and any exception becomes an
            // error reply carrying its message.
            try { Reply(id, true, Dispatch(method, args), null); }
            catch (Exception ex) { Reply(id, false, null, ex.Message); }
        }

        /// <summary>
        /// Returns "" for a missing key, so callers never see null.
        /// </summary>
        static string Arg(Dictionary<string,object> a, string k) { return a.ContainsKey(k) ? Convert.ToString(a[k]) : ""; }
        /// <summary>
        /// Only a real JSON boolean true counts; "true" as a string, or 1, reads as false.
        /// </summary>
        static bool Flag(Dictionary<string,object> a, string k) { return a.ContainsKey(k) && a[k] is bool && (bool)a[k]; }

        /// <summary>
        /// Returns the JSON text of the result, or null for methods that return nothing; it throws
        /// for bad or unknown input.
        /// </summary>
        string Dispatch(string method, Dictionary<string,object> a)
        {
            switch (method)
            {
                case "app.info":
                    return json.Serialize(new Dictionary<string,object> {
                        { "mode", opt.Simulate ? "simulate" : (opt.DryRun ? "dry-run" : "live") },
                        { "version", Application.ProductVersion },
                        { "gameVersion", GameVersion() }
                    });

                // When trayPref is set, the window is hidden rather than minimized, leaving the
                // tray icon as the way back.
                case "win.minimize": if (trayPref) Hide(); else WindowState = FormWindowState.Minimized; return null;
                case "win.close":    Close(); return null;
                case "win.drag":
                    // Capture is released first so the title-bar click posted next starts a native
                    // window move under the mouse.
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, 2, 0); // WM_NCLBUTTONDOWN + HTCAPTION
                    return null;

                case "open":
                {
                    string id = Arg(a, "id");
                    string u;
                    if (!Links.TryGetValue(id, out u)) throw new Exception("unknown link");
                    // Full https URLs are opened as they are; any other value is appended to
                    // baseUrl, so "guilds" opens baseUrl + "rankings?b=top-guilds".
                    OpenUrl(u.StartsWith("https://") ? u : baseUrl + u);
                    return null;
                }

                // The game's own configuration lives in its original registry key.
                case "settings.load":
                {
                    var o = new Dictionary<string,object>();
                    // A missing key gives {}; only DWORD values, which come back as int, are
                    // returned, and values of any other type are skipped.
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(GameKey))
                        if (k != null) foreach (string n in SettingKeys) { object v = k.GetValue(n);
                            if (v is int) o[n] = (int)v; }
                    return json.Serialize(o);
                }
                case "settings.save":
                {
                    // Each accepted value is stored as a DWORD. Convert.ToInt32 rounds fractional
                    // numbers and throws on text that is not a number; values written before the
                    // throw stay written.
                    var v = a.ContainsKey("values") ? a["values"] as Dictionary<string,object> : null;
                    if (v == null) throw new Exception("no values");
                    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(GameKey))
                        foreach (var p in v) if (SettingKeys.Contains(p.Key))
                            k.SetValue(p.Key, Convert.ToInt32(p.Value), Microsoft.Win32.RegistryValueKind.DWord);
                    return null;
                }

                // Launcher preferences are one JSON string in the launcher's own key. An empty or
                // missing value reads as {}, and the tray choice is applied as a side effect.
                case "prefs.load":
                {
                    string raw;
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(OwnKey))
                        raw = k == null ? null : k.GetValue("LauncherPrefs") as string;
                    var o = string.IsNullOrEmpty(raw) ? new Dictionary<string,object>()
                            : json.Deserialize<Dictionary<string,object>>(raw);
                    if (o.ContainsKey("tray") && o["tray"] is bool) trayPref = (bool)o["tray"];
                    return json.Serialize(o);
                }
                case "prefs.save":
                {
                    var v = a.ContainsKey("values") ? a["values"] as Dictionary<string,object> : null;
                    if (v == null) throw new Exception("no values");
                    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(OwnKey))
                    {
                        string raw = k.GetValue("LauncherPrefs") as string;
                        var o = string.IsNullOrEmpty(raw) ? new Dictionary<string,object>()
                                : json.Deserialize<Dictionary<string,object>>(raw);
                        // The save merges rather than replaces: stored {"tray":true,"lang":"en"}
                        // plus {"tray":false} becomes {"tray":false,"lang":"en"}, and trayPref
                        // becomes false.
                        foreach (var p in v) o[p.Key] = p.Value;
                        if (o.ContainsKey("tray") && o["tray"] is bool) trayPref = (bool)o["tray"];
                        k.SetValue("LauncherPrefs", json.Serialize(o), Microsoft.Win32.RegistryValueKind.String);
                    }
                    return null;
                }

                // A repair run is requested only when the page sends repair: true.
                case "update.start": updater.Start(Flag(a, "repair")); return null;
                case "update.pause":  updater.Pause(); return null;
                case "update.resume": updater.Resume(); return null;

                case "game.start":
                    return json.Serialize(StartGame());

                case "notify":
                    tray.BalloonTipTitle = Arg(a, "title");
                    // A single space stands in for an empty body because ShowBalloonTip refuses
                    // empty text.
                    tray.BalloonTipText = Arg(a, "body").Length > 0 ? Arg(a, "body") : " ";
                    tray.BalloonTipIcon = ToolTipIcon.None;
                    tray.ShowBalloonTip(8000);
                    return null;

                // Only the presence of LastCrash counts, not the exit code stored in it.
                case "crash.check":
                    // StartGame writes LastCrash when the game exits with an error; crash.dismiss removes it.
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(OwnKey))
                        if (k != null && k.GetValue("LastCrash") != null) return "{\"crashed\":true}";
                    return "{\"crashed\":false}";
                case "crash.dismiss":
                    // With false, DeleteValue does not throw when the value is absent, so
                    // dismissing twice is harmless.
                    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(OwnKey)) k.DeleteValue("LastCrash", false);
                    return "{\"ok\":true}";
                // Always reports failure; the page gets an ok:false result, not an error reply.
                case "crash.send": return "{\"ok\":false,\"error\":\"not configured\"}";

                default: throw new Exception("unknown method " + method);
            }
        }

        // Shared by the Play button and the tray menu. The result names why a launch did not happen.
        Dictionary<string,object> StartGame()
        {
            // Game.Start returns null on success or an error string. The callback gets the game's
            // exit code, and any nonzero code is recorded as LastCrash for crash.check.
            string err = Game.Start(opt.GameDir, c => {
                if (c != 0) using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(OwnKey))
                    k.SetValue("LastCrash", c, Microsoft.Win32.RegistryValueKind.DWord); });
            return err == null ? new Dictionary<string,object>{ {"ok", true} }
                               : new Dictionary<string,object>{ {"ok", false}, {"error", err} };
        }

        // The tray menu needs a reason, or a second launcher looks like it did nothing at all.
        void NewWindowFromTray()
        {
            // In simulate mode nothing is launched; the menu item just brings the window back.
            if (opt.Simulate) { Restore(); return; }
            // No launch is attempted while an update is running; the balloon explains the refusal.
            if (updater.Busy)
            {
                tray.BalloonTipTitle = "FentaVex";
                tray.BalloonTipText = "The game is still updating. Try again when it finishes.";
                tray.ShowBalloonTip(5000);
                return;
            }
            var r = StartGame();
            if (!(bool)r["ok"])
            {
                tray.BalloonTipTitle = "The game could not start";
                // The "missing" code is turned into readable text; any other error string is shown
                // as it is.
                tray.BalloonTipText = Convert.ToString(r["error"]) == "missing"
                    ? "Main.exe is missing from this folder." : Convert.ToString(r["error"]);
                tray.ShowBalloonTip(5000);
            }
        }

        // Reads the game's own config.ini.
        string GameVersion()
        {
            try
            {
                // The first Version= line wins; a missing or unreadable config.ini gives "".
                foreach (string ln in File.ReadAllLines(Path.Combine(opt.GameDir, "config.ini")))
                    if (ln.StartsWith("Version=")) return ln.Substring(8).Trim();
            }
            catch { }
            return "";
        }

        static void OpenUrl(string url)
        {
            // Process.Start hands the URL to the shell's default handler; any failure to open it
            // is ignored.
            try { System.Diagnostics.Process.Start(url); } catch { }
        }

        /// <summary>
        /// Show comes first because minimize to tray hides the window, and Activate then brings it
        /// to the front.
        /// </summary>
        void Restore()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        // Desktop shortcut created on first real run. Never in simulate or dry-run.
        // The shell link is made through WScript.Shell, late bound, which needs Microsoft.CSharp.
        void MakeShortcut()
        {
            // Only real runs create a shortcut, so simulate and dry-run leave the desktop and
            // registry untouched.
            if (opt.Simulate || opt.DryRun) return;
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(OwnKey))
                {
                    // The registry flag, not the file, decides, so a shortcut the user deleted is
                    // not created again.
                    if (k.GetValue("ShortcutMade") != null) return;
                    string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                              "FentaVex.lnk");
                    if (!File.Exists(lnk))
                    {
                        dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        var o = sh.CreateShortcut(lnk);
                        o.TargetPath = Application.ExecutablePath;
                        o.WorkingDirectory = opt.GameDir;
                        o.IconLocation = Application.ExecutablePath + ",0";
                        o.Description = "FentaVex";
                        o.Save();
                    }
                    // The flag is also set when the shortcut already existed. If anything above
                    // throws, it stays unset and the next launch tries again.
                    k.SetValue("ShortcutMade", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch { }
        }
    }
}
