/*
 * Hosts a website in a WebView2 control inside one WinForms window. A splash panel covers the view
 * until the first navigation completes. A tray icon carries a jump menu that is rebuilt from a
 * JSON config fetched from the site's origin, and a background thread raises the window whenever a
 * named system event is signalled. Pages talk back through WebView2 web messages: theme reports
 * recolour the native title bar through DWM, and other messages retry the start page, focus the
 * window or open the sign-in completion page externally. New-window requests are routed by host,
 * and the window bounds are saved to JSON on closing and restored at start-up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObdaLor
{
    /// <summary>
    /// Single form for the whole app. The show-listener thread and the config download run off the
    /// UI thread and reach the form only through BeginInvoke.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Start page used when the constructor gets no usable URL.
        /// </summary>
        private const string HomeUrl = "https://obdalor.com/";
        /// <summary>
        /// Sent both as a suffix on the WebView2 user agent and as the User-Agent header of the
        /// config request, so both kinds of traffic carry the same token.
        /// </summary>
        private const string DesktopUaToken = "ObdaLorDesktop/1.0.2";

        // Hosts that stay inside the in-app browser; anything else opens in the
        // user's default browser.
        private static readonly HashSet<string> AppHosts = new HashSet<string>(
            new[] { "obdalor.com", "www.obdalor.com", "127.0.0.1", "localhost" },
            StringComparer.OrdinalIgnoreCase);

        // Sign-in hosts that may open as popups inside the app.
        private static readonly HashSet<string> AuthPopupHosts = new HashSet<string>(
            new[] { "accounts.google.com", "accounts.youtube.com", "oauth2.googleapis.com", "www.google.com", "google.com" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// First page loaded and the target of the "retry-home" message from the offline page.
        /// </summary>
        private readonly string _startUrl;
        private readonly string _baseOrigin;
        /// <summary>
        /// Per-user local folder holding the window settings file and the WebView2 user data
        /// folder.
        /// </summary>
        private readonly string _appDataDir;
        private readonly string _settingsPath;
        /// <summary>
        /// Created in InitWindow, but its CoreWebView2 stays null until InitWebViewAsync finishes,
        /// which is why later callers use ?. or try blocks.
        /// </summary>
        private WebView2 _webView;

        /// <summary>
        /// Covers the web view from construction until the first NavigationCompleted.
        /// </summary>
        private Panel _splashPanel;
        /// <summary>
        /// Shows a wait message; InitWebViewAsync reuses it to show a start-up exception.
        /// </summary>
        private Label _splashStatus;

        private NotifyIcon _trayIcon;
        private ContextMenuStrip _trayMenu;
        private Icon _appIcon;
        private Image _logoImage;

        /// <summary>
        /// Named auto-reset event; any process that sets an event with the same name wakes the
        /// listener once.
        /// </summary>
        private EventWaitHandle _showEvent;
        private Thread _showListenerThread;
        /// <summary>
        /// Volatile because the closing handler writes it on the UI thread while the listener
        /// thread reads it in its loop.
        /// </summary>
        private volatile bool _exiting;

        /// <summary>
        /// Set only by ToggleFullscreen; the three fields below hold the window state captured on
        /// entry so it can be put back on exit.
        /// </summary>
        private bool _isFullscreen;
        private FormBorderStyle _prevBorderStyle;
        private FormWindowState _prevWindowState;
        private Rectangle _prevBounds;

        /// <summary>
        /// Makes the splash hiding happen on the first completed navigation only, whether it
        /// succeeded or not.
        /// </summary>
        private bool _loadedOnce;

        /// <summary>
        /// P/Invoke into DWM to set window attributes; the returned HRESULT is ignored by every
        /// caller.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        public MainForm(string initialUrl = null)
        {
            // Use the given URL as the start page, or fall back to the site home.
            _startUrl = string.IsNullOrWhiteSpace(initialUrl) ? HomeUrl : initialUrl;
            Uri parsed;
            // If the start URL does not parse as absolute, the fixed site origin is used, while
            // _startUrl keeps the unparsed text.
            _baseOrigin = Uri.TryCreate(_startUrl, UriKind.Absolute, out parsed)
                ? parsed.Scheme + "://" + parsed.Authority
                : "https://obdalor.com";
            // Folder under LocalApplicationData; it is created lazily by InitWebViewAsync and
            // SaveWindowBounds.
            _appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObdaLor");
            _settingsPath = Path.Combine(_appDataDir, "pencere.json");

            // Must run first, because InitWindow, InitSplash and InitTray read _appIcon and
            // _logoImage.
            LoadEmbeddedAssets();
            // RestoreWindowBounds runs inside this call, so _settingsPath must already be set.
            InitWindow();
            // Added after the web view and brought to front, so it sits above it until hidden.
            InitSplash();
            InitTray();
            // Started before the handle exists; the loop ignores signals until IsHandleCreated is
            // true.
            StartSingleInstanceListener();

            // Load fires once the handle exists. The tray refresh starts only after
            // InitWebViewAsync has finished, and that method catches its own exceptions.
            Load += async (_, __) =>
            {
                await InitWebViewAsync();
                _ = RefreshDynamicTrayMenusAsync();
            };
            FormClosing += OnFormClosingHandler;
        }

        /// <summary>
        /// Loads the embedded icon and logo. A missing resource gives a null stream and leaves the
        /// field null, and any exception is swallowed, so callers must cope with nulls (the tray
        /// falls back to SystemIcons.Application).
        /// </summary>
        private void LoadEmbeddedAssets()
        {
            var asm = Assembly.GetExecutingAssembly();
            try
            {
                using (var s = asm.GetManifestResourceStream("ObdaLor.app.ico"))
                    if (s != null) _appIcon = new Icon(s);
            }
            catch { /* icon optional */ }
            try
            {
                using (var s = asm.GetManifestResourceStream("ObdaLor.logo.png"))
                    if (s != null) _logoImage = Image.FromStream(s);
            }
            catch { /* logo optional */ }
        }

        private void InitWindow()
        {
            // Only the initial caption; DocumentTitleChanged replaces it once pages load.
            Text = "Kur'an Akademisi — 49 Derste Kur'an-ı Kerim & Kâbe İmamları";
            BackColor = Color.FromArgb(7, 24, 19);
            // Same 920×620 floor that RestoreWindowBounds requires of saved bounds.
            MinimumSize = new Size(920, 620);
            Size = new Size(1280, 820);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            if (_appIcon != null) Icon = _appIcon;
            // Can switch StartPosition to Manual and set Bounds or Maximized, overriding the
            // defaults just set.
            RestoreWindowBounds();

            // The background matches the form and splash colour, so the area behind page content
            // has the same shade.
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(7, 24, 19),
            };
            Controls.Add(_webView);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // The window handle exists from here, so DWM attributes can be applied to it.
            base.OnHandleCreated(e);
            // Start with the dark title bar.
            ApplyTitleBarTheme("dark");
        }

        // Colours the native title bar to match the page theme.
        private void ApplyTitleBarTheme(string theme)
        {
            // Any exception, such as a missing DWM export, leaves the title bar as it is.
            try
            {
                // Any value other than "light", including "navy" and unknown strings, turns
                // immersive dark mode on.
                int dark = (theme == "light") ? 0 : 1;
                DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);

                // BGR layout for COLORREF: 0x00BBGGRR.
                int caption = theme == "navy" ? 0x160B06 : 0x1D240A;
                // Caption text colour is the same for every theme; only the caption colour varies.
                int text    = 0xF5F7F6;
                DwmSetWindowAttribute(Handle, DWMWA_CAPTION_COLOR, ref caption, 4);
                DwmSetWindowAttribute(Handle, DWMWA_TEXT_COLOR, ref text, 4);
            }
            catch { /* old OS without DWMWA support — fine */ }
        }

        private void InitSplash()
        {
            // Docked to fill and the same colour as the form, so nothing shows until the web page
            // replaces it.
            _splashPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(7, 24, 19) };

            // One column of four auto-sized rows: logo, title, verse line and status.
            var stack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1, RowCount = 4,
                BackColor = Color.Transparent,
            };

            // Image may be null when the logo resource was missing; the box then stays empty but
            // keeps its space.
            var logo = new PictureBox
            {
                Size = new Size(124, 124),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = _logoImage,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 0, 0, 14),
            };
            var title = new Label
            {
                Text = "Kur'an Akademisi",
                Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 242, 232),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 0, 0, 4),
            };
            var sub = new Label
            {
                Text = "وَلَقَدْ يَسَّرْنَا الْقُرْآنَ لِلذِّكْرِ",
                Font = new Font("Segoe UI", 16f, FontStyle.Regular),
                ForeColor = Color.FromArgb(232, 191, 107),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 0, 0, 16),
            };
            // Kept in a field so InitWebViewAsync can replace the text with an error message.
            _splashStatus = new Label
            {
                Text = "Açılıyor, lütfen bekleyin…",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(164, 194, 184),
                AutoSize = true,
                Anchor = AnchorStyles.None,
            };

            stack.Controls.Add(logo, 0, 0);
            stack.Controls.Add(title, 0, 1);
            stack.Controls.Add(sub, 0, 2);
            stack.Controls.Add(_splashStatus, 0, 3);

            _splashPanel.Controls.Add(stack);
            // Recentres the auto-sized stack on every layout pass; Math.Max pins it to 0 when the
            // panel is smaller. Example: panel 1280×820 with stack 400×300 gives (440, 260).
            _splashPanel.Layout += (_, __) =>
            {
                stack.Location = new Point(
                    Math.Max(0, (_splashPanel.ClientSize.Width - stack.Width) / 2),
                    Math.Max(0, (_splashPanel.ClientSize.Height - stack.Height) / 2));
            };
            Controls.Add(_splashPanel);
            // Puts the splash above the docked web view added earlier.
            _splashPanel.BringToFront();
        }

        private void InitTray()
        {
            _trayMenu = new ContextMenuStrip();
            // With a null config every section flag evaluates true, so all built-in entries
            // appear.
            BuildTrayMenuItems(null, null); // Default fallback template before API server responds
            // Visible from construction; double-clicking raises the window through the same path
            // as the menu's show item.
            _trayIcon = new NotifyIcon
            {
                Text = "Kur'an Akademisi",
                Icon = _appIcon ?? SystemIcons.Application,
                ContextMenuStrip = _trayMenu,
                Visible = true,
            };
            _trayIcon.DoubleClick += (_, __) => BringToFrontSafe();
        }

        /// <summary>
        /// Clears and rebuilds the whole menu on every call. It is called with nulls at start-up
        /// and, through BeginInvoke, with downloaded config after each refresh.
        /// </summary>
        private void BuildTrayMenuItems(Dictionary<string, object> cfg, List<Dictionary<string, object>> customMenus)
        {
            if (_trayMenu == null) return;
            _trayMenu.Items.Clear();

            var show = new ToolStripMenuItem("Kur'an Akademisi'ni Göster")
            {
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            };
            show.Click += (_, __) => BringToFrontSafe();
            _trayMenu.Items.Add(show);
            _trayMenu.Items.Add(new ToolStripSeparator());

            // A section is hidden only when its key exists and holds a boolean false. Example:
            // "elifbaGoster": false hides it, while "false" as a string or 0 keeps it shown.
            bool bElifba   = cfg == null || !cfg.ContainsKey("elifbaGoster")    || !false.Equals(cfg["elifbaGoster"]);
            bool bImamlar  = cfg == null || !cfg.ContainsKey("imamlarGoster")   || !false.Equals(cfg["imamlarGoster"]);
            bool bEsma     = cfg == null || !cfg.ContainsKey("esmaGoster")      || !false.Equals(cfg["esmaGoster"]);
            bool bHadis    = cfg == null || !cfg.ContainsKey("hadisGoster")     || !false.Equals(cfg["hadisGoster"]);
            bool bDualar   = cfg == null || !cfg.ContainsKey("dualarGoster")    || !false.Equals(cfg["dualarGoster"]);
            bool bHikayeler= cfg == null || !cfg.ContainsKey("hikayelerGoster") || !false.Equals(cfg["hikayelerGoster"]);

            AddTrayJump(_trayMenu, "49 Video Ders (Ana Sayfa)", "/", false);
            if (bElifba)    AddTrayJump(_trayMenu, "Sesli Elifba Kitabı", "/elifba.html", false);
            if (bImamlar)   AddTrayJump(_trayMenu, "Özel Tilavetler & Yâsîn", "/yasin", false);
            // The imamlarGoster flag controls two entries, this one and the previous one.
            if (bImamlar)   AddTrayJump(_trayMenu, "Kâbe & Medine İmamları", "/imamlar.html", false);
            if (bEsma)      AddTrayJump(_trayMenu, "Esmâü'l-Hüsnâ (99 İsim)", "/esmaul-husna", false);
            if (bHadis)     AddTrayJump(_trayMenu, "Sahîh Hadîs-i Şerîfler", "/hadisler", false);
            if (bDualar)    AddTrayJump(_trayMenu, "Namaz Duaları & Sureler", "/dualar", false);
            if (bHikayeler) AddTrayJump(_trayMenu, "Başarı Hikayeleri & Hatim", "/hikayeler.html", false);

            // Append admin custom tray menus if provided
            if (customMenus != null && customMenus.Count > 0)
            {
                _trayMenu.Items.Add(new ToolStripSeparator());
                foreach (var cm in customMenus)
                {
                    // A missing title or URL becomes empty and the entry is skipped. A missing
                    // icon becomes "✦", while an icon that is present but blank drops the prefix.
                    string title = cm.ContainsKey("baslik") ? Convert.ToString(cm["baslik"]) : "";
                    string urlVal = cm.ContainsKey("url") ? Convert.ToString(cm["url"]) : "";
                    string icon = cm.ContainsKey("ikon") ? Convert.ToString(cm["ikon"]) : "✦";
                    // True only for a JSON boolean true; strings such as "true" leave the entry
                    // opening inside the app.
                    bool yeni = cm.ContainsKey("yeniSekme") && true.Equals(cm["yeniSekme"]);
                    // Example: {"baslik":"X","url":"/y"} adds "✦ X", which navigates to
                    // _baseOrigin + "/y".
                    if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(urlVal))
                        AddTrayJump(_trayMenu, (string.IsNullOrWhiteSpace(icon) ? "" : icon + " ") + title, urlVal, yeni);
                }
            }

            _trayMenu.Items.Add(new ToolStripSeparator());

            // Reloads the page and re-fetches the config; on success the menu, including this
            // item, is rebuilt.
            var refresh = new ToolStripMenuItem("Sayfayı & Menüleri Yenile (F5)");
            refresh.Click += (_, __) =>
            {
                try { _webView?.CoreWebView2?.Reload(); } catch { }
                _ = RefreshDynamicTrayMenusAsync();
            };
            _trayMenu.Items.Add(refresh);

            var fullscreen = new ToolStripMenuItem("Tam Ekran Aç / Kapat (F11)");
            // Uses the same toggle as F11, so the state stays consistent across both triggers.
            fullscreen.Click += (_, __) => ToggleFullscreen(!_isFullscreen);
            _trayMenu.Items.Add(fullscreen);

            _trayMenu.Items.Add(new ToolStripSeparator());
            var quit = new ToolStripMenuItem("Çıkış");
            // Close runs OnFormClosingHandler, which saves bounds and removes the tray icon.
            quit.Click += (_, __) => Close();
            _trayMenu.Items.Add(quit);
        }

        /// <summary>
        /// Downloads the site config, keeps the active custom menus and rebuilds the tray menu. Any
        /// failure in download, parsing or shape leaves the current menu untouched.
        /// </summary>
        private async Task RefreshDynamicTrayMenusAsync()
        {
            try
            {
                // Task.Run keeps the blocking DownloadString call off the UI thread.
                string json = await Task.Run(() =>
                {
                    using (var wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers.Add("User-Agent", DesktopUaToken);
                        return wc.DownloadString(_baseOrigin + "/api/config");
                    }
                });

                if (string.IsNullOrWhiteSpace(json)) return;
                // JavaScriptSerializer maps JSON objects to Dictionary<string, object> and arrays
                // to ArrayList, which the casts below rely on.
                var cfg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (cfg == null) return;

                var custom = new List<Dictionary<string, object>>();
                if (cfg.ContainsKey("ozelMenuler"))
                {
                    var arr = cfg["ozelMenuler"] as ArrayList;
                    if (arr != null)
                    {
                        foreach (var item in arr)
                        {
                            var m = item as Dictionary<string, object>;
                            // Same rule as the section flags: an entry is dropped only when
                            // "aktif" is a boolean false. Non-object array items are skipped.
                            if (m != null && (!m.ContainsKey("aktif") || !false.Equals(m["aktif"])))
                            {
                                custom.Add(m);
                            }
                        }
                    }
                }

                // The menu is rebuilt on the UI thread through BeginInvoke. The handle check keeps
                // BeginInvoke from being called after the form is gone.
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(new Action(() =>
                    {
                        BuildTrayMenuItems(cfg, custom);
                    }));
                }
            }
            catch { /* ignore tray sync failure */ }
        }

        /// <summary>
        /// Adds one menu item; the final URL is worked out at click time from the captured target.
        /// </summary>
        private void AddTrayJump(ContextMenuStrip menu, string title, string target, bool yeniSekme)
        {
            var item = new ToolStripMenuItem(title);
            item.Click += (_, __) =>
            {
                bool isExternal = target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                  target.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                string finalUrl = isExternal
                    ? target
                    : _baseOrigin + (target.StartsWith("/") ? target : "/" + target);

                // Only external targets flagged yeniSekme leave the app; external targets without
                // the flag load inside the web view.
                if (isExternal && yeniSekme)
                {
                    OpenExternalUrl(finalUrl);
                    return;
                }

                // Raises the window first so the navigation is visible. Before the web view is
                // ready, a click only raises the window.
                BringToFrontSafe();
                try
                {
                    if (_webView?.CoreWebView2 != null)
                        _webView.CoreWebView2.Navigate(finalUrl);
                }
                catch { /* navigation deferred */ }
            };
            menu.Items.Add(item);
        }

        // -------- Single-instance "show window" event listener -------------

        private void StartSingleInstanceListener()
        {
            try
            {
                // Creates the system-wide event or opens it if another process already made it.
                // Auto-reset means each Set releases one wait.
                _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
                // The loop exits when _exiting is set, or when WaitOne throws once the closing
                // handler has disposed the event.
                _showListenerThread = new Thread(() =>
                {
                    while (!_exiting)
                    {
                        try
                        {
                            // The 500 ms timeout lets the loop notice _exiting within half a
                            // second. Setting the event on close wakes it at once, and the check
                            // after WaitOne stops a final show during shutdown. A signal before
                            // the handle exists is skipped, as the window is about to show anyway.
                            if (_showEvent.WaitOne(500) && !_exiting && IsHandleCreated)
                            {
                                // The listener thread cannot touch the form directly, so the raise
                                // is queued to the UI thread.
                                BeginInvoke(new Action(BringToFrontSafe));
                            }
                        }
                        catch { break; }
                    }
                })
                { IsBackground = true };
                _showListenerThread.Start();
            }
            catch { }
        }

        /// <summary>
        /// Restores a minimized window, shows and activates it. Any exception is swallowed.
        /// </summary>
        private void BringToFrontSafe()
        {
            try
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
                // Setting TopMost on and then off lifts the window above others without leaving it
                // always on top.
                TopMost = true;
                TopMost = false;
                Focus();
            }
            catch { }
        }

        // -------- WebView2 init --------------------------------------------

        private async Task InitWebViewAsync()
        {
            try
            {
                // WebView2 user data such as cookies and cache persists here between runs.
                string userData = Path.Combine(_appDataDir, "Veri");
                Directory.CreateDirectory(userData);

                // Sets the browser language to Turkish; the other constructor arguments are left
                // at their defaults.
                var options = new CoreWebView2EnvironmentOptions(null, null, null, false)
                {
                    Language = "tr-TR",
                };

                CoreWebView2Environment env;
                try
                {
                    // A null browser folder makes WebView2 use the installed runtime; its absence
                    // raises WebView2RuntimeNotFoundException.
                    env = await CoreWebView2Environment.CreateAsync(null, userData, options);
                }
                catch (WebView2RuntimeNotFoundException)
                {
                    // The dialog closes the form, and the return skips all further setup.
                    ShowWebView2MissingDialog();
                    return;
                }

                // From here on, _webView.CoreWebView2 is non-null.
                await _webView.EnsureCoreWebView2Async(env);
                CoreWebView2 core = _webView.CoreWebView2;

                // Tag the user agent so the server/front-end can detect the desktop client.
                if (!string.IsNullOrEmpty(core.Settings.UserAgent)
                    && core.Settings.UserAgent.IndexOf("ObdaLorDesktop", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // The IndexOf check stops the token being appended twice. An empty user agent
                    // is left untagged.
                    core.Settings.UserAgent = core.Settings.UserAgent + " " + DesktopUaToken;
                }

                core.Settings.AreDefaultContextMenusEnabled = true;
                // DevTools are off; the default context menu, zoom and browser accelerator keys
                // stay enabled.
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = true;
                core.Settings.AreBrowserAcceleratorKeysEnabled = true;

                // Inject a JS hook on every new page that watches <html data-theme>
                // and <html data-palette> and reports — WebView2's message channel
                // to the WinForms host then recolours the native title bar to match.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("(function(){" +
"  function sync(){ try{" +
"    var d=document.documentElement;" +
"    var t=d.getAttribute('data-palette')==='navy'?'navy':(d.getAttribute('data-theme')==='dark'?'dark':'light');" +
"    if(window.chrome && window.chrome.webview) window.chrome.webview.postMessage('theme:' + t);" +
"  }catch(e){} }" +
"  new MutationObserver(sync).observe(document.documentElement,{attributes:true,attributeFilter:['data-theme','data-palette']});" +
"  sync();" +
"  window.addEventListener('DOMContentLoaded', sync);" +
"  window.addEventListener('load', sync);" +
"})();");

                // Dispatches page messages by exact text or prefix. A null message matches no
                // branch, and any exception is swallowed.
                core.WebMessageReceived += (_, e) =>
                {
                    try
                    {
                        string msg = e.TryGetWebMessageAsString();
                        if (msg != null && msg.StartsWith("theme:", StringComparison.Ordinal))
                        {
                            // Drops the 6-character "theme:" prefix. Example: "theme:navy" passes
                            // "navy".
                            ApplyTitleBarTheme(msg.Substring(6));
                        }
                        else if (msg == "retry-home")
                        {
                            // Sent by the offline page's button; reloads the original start URL.
                            core.Navigate(_startUrl);
                        }
                        else if (msg == "focus-window")
                        {
                            BringToFrontSafe();
                        }
                        else if (msg != null && msg.StartsWith("open-external:", StringComparison.Ordinal))
                        {
                            // Pages can ask for the sign-in completion page to be opened
                            // in the user's real browser.
                            string url = msg.Substring("open-external:".Length);
                            Uri parsed;
                            // The URL must be absolute http or https, on an app host, with a path
                            // under /giris-tamamla; anything else is ignored.
                            if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out parsed)
                                && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp)
                                && AppHosts.Contains(parsed.Host)
                                && parsed.AbsolutePath.StartsWith("/giris-tamamla", StringComparison.OrdinalIgnoreCase))
                            {
                                OpenExternalUrl(parsed.AbsoluteUri);
                            }
                        }
                    }
                    catch { }
                };

                core.DocumentTitleChanged += (_, __) =>
                {
                    // Blank titles are ignored, so the window keeps its previous caption.
                    string t = core.DocumentTitle;
                    if (!string.IsNullOrWhiteSpace(t))
                    {
                        // Example: "Dualar" becomes "Dualar — Kur'an Akademisi", while a title
                        // already containing the name is kept as is.
                        Text = t.Contains("Kur'an Akademisi") ? t : (t + " — Kur'an Akademisi");
                    }
                };

                core.ContainsFullScreenElementChanged += (_, __) =>
                {
                    // Follows page fullscreen such as a video player; ToggleFullscreen ignores
                    // calls that would not change the state.
                    ToggleFullscreen(core.ContainsFullScreenElement);
                };

                core.NewWindowRequested += OnNewWindowRequested;
                core.NavigationCompleted += OnNavigationCompleted;

                core.DownloadStarting += (_, e) =>
                {
                    // Save downloads to the user's Downloads folder.
                    try
                    {
                        string downloads = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            "Downloads");
                        // Keeps only the file name the runtime proposed and moves it into
                        // Downloads. If that folder does not exist, the default path stays.
                        if (Directory.Exists(downloads) && !string.IsNullOrEmpty(e.ResultFilePath))
                        {
                            string fileName = Path.GetFileName(e.ResultFilePath);
                            e.ResultFilePath = Path.Combine(downloads, fileName);
                        }
                    }
                    catch { /* default location is fine */ }
                };

                // Its NavigationCompleted hides the splash.
                core.Navigate(_startUrl);
            }
            catch (Exception ex)
            {
                // Any other start-up failure is shown on the splash, which stays up because no
                // navigation will complete.
                _splashStatus.Text = "Başlatma hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Routes popups, and the order of the checks matters. The sign-in completion check runs
        /// before the general app-host rule; otherwise that page would load in the main view.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // An empty URI returns without setting Handled, leaving WebView2's default popup
            // behaviour.
            if (string.IsNullOrWhiteSpace(e.Uri)) return;

            Uri u;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u))
            {
                // /giris-tamamla is the sign-in callback page; it is always opened
                // in the user's real browser.
                if (AppHosts.Contains(u.Host) && u.AbsolutePath.StartsWith("/giris-tamamla", StringComparison.OrdinalIgnoreCase))
                {
                    e.Handled = true;
                    OpenExternalUrl(e.Uri);
                    return;
                }
                if (AppHosts.Contains(u.Host))
                {
                    e.Handled = true;
                    // App-host popups replace the current page in the main view instead of opening
                    // a window.
                    _webView.CoreWebView2.Navigate(e.Uri);
                    return;
                }
                if (AuthPopupHosts.Contains(u.Host))
                {
                    e.Handled = false; // Let Google's login popup open inside our app.
                    return;
                }
            }
            // Other web links open in the user's default browser; other schemes are not handed to the shell.
            e.Handled = true;
            // u is null when parsing failed. Example: a mailto: link is marked handled and nothing
            // opens.
            if (u != null && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
                OpenExternalUrl(u.AbsoluteUri);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs once, on the first completion of any kind, so a failed first load still reveals
            // the web view and its offline page.
            if (!_loadedOnce)
            {
                _loadedOnce = true;
                if (_splashPanel != null && _splashPanel.Visible)
                {
                    _splashPanel.Visible = false;
                }
            }

            // OperationCanceled is excluded because a cancelled navigation is not a connection
            // problem.
            if (!e.IsSuccess &&
                e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // Friendly offline page when network blocked / DNS failed.
                string current = _webView.Source?.AbsoluteUri ?? "";
                // Skips showing the offline page when the current source is a data: URL, so a
                // failure while such a page is up does not replace it.
                if (!current.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    ShowOfflinePage(e.WebErrorStatus.ToString());
                // Returning here skips the theme report for failed loads.
                return;
            }

            // Re-announce theme after each navigation so the title bar never lags.
            if (e.IsSuccess)
            {
                try
                {
                    // Repeats the injected script's theme detection once. The returned task is not
                    // awaited, so the title bar updates when the page posts its message.
                    _webView.CoreWebView2.ExecuteScriptAsync(
                        "(function(){var d=document.documentElement;var t=d.getAttribute('data-palette')==='navy'?'navy':(d.getAttribute('data-theme')==='dark'?'dark':'light');if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage('theme:'+t);})();");
                }
                catch { }
            }
        }

        /// <summary>
        /// Replaces the current page with an inline offline notice. Its button posts "retry-home",
        /// and the error code is HTML-encoded before insertion.
        /// </summary>
        private void ShowOfflinePage(string errCode)
        {
            string html = @"<!DOCTYPE html>
<html lang='tr'><head><meta charset='utf-8'><title>Bağlantı Bekleniyor — Kur'an Akademisi</title>
<style>
  *{box-sizing:border-box;margin:0;padding:0}
  body{min-height:100vh;display:grid;place-items:center;padding:24px;
       background:radial-gradient(ellipse at 50% 25%, #0e382d 0%, #05130f 75%);
       color:#eef6f2;font-family:'Segoe UI',system-ui,sans-serif;text-align:center}
  .card{max-width:460px;padding:36px 28px;border-radius:22px;
        background:rgba(12,38,31,.82);border:1px solid rgba(232,191,107,.35);
        box-shadow:0 24px 60px rgba(0,0,0,.5)}
  .ar{font-size:26px;color:#f3d280;margin-bottom:14px}
  h1{font-size:22px;font-weight:800;margin-bottom:10px}
  p{font-size:14.5px;line-height:1.65;color:#b8d0c7;margin-bottom:24px}
  button{padding:12px 26px;border-radius:12px;border:0;cursor:pointer;
         background:linear-gradient(135deg,#0f6b54,#149172);color:#fff;
         font:inherit;font-size:15px;font-weight:700;
         box-shadow:0 8px 22px rgba(15,107,84,.4)}
  button:hover{filter:brightness(1.1)}
  .code{margin-top:16px;font-size:11.5px;opacity:.5}
</style></head><body>
  <div class='card'>
    <div class='ar'>وَلَقَدْ يَسَّرْنَا الْقُرْآنَ لِلذِّكْرِ</div>
    <h1>İnternet Bağlantısı Kurulamadı</h1>
    <p>Kur'an Akademisi dersleri, sesli tilavetler ve içerikler için aktif bir internet bağlantısı gerekiyor. Bağlantınızı kontrol edip yeniden deneyebilirsiniz.</p>
    <button onclick=""window.chrome.webview.postMessage('retry-home')"">↻ Yeniden Bağlan</button>
    <div class='code'>obdalor.com · " + WebUtility.HtmlEncode(errCode) + @"</div>
  </div>
</body></html>";
            try { _webView.CoreWebView2.NavigateToString(html); }
            catch { }
        }

        private void ShowWebView2MissingDialog()
        {
            // The window closes whichever button is chosen, because WebView2 cannot start without
            // the runtime.
            DialogResult r = MessageBox.Show(
                "Kur'an Akademisi'nin çalışabilmesi için Microsoft'un ücretsiz WebView2 bileşeni gerekiyor (Windows 10/11'de genelde yüklüdür).\n\nŞimdi resmi Microsoft indirme bağlantısı açılsın mı?",
                "Kur'an Akademisi — Bileşen Gerekli",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes)
                OpenExternalUrl("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            Close();
        }

        // -------- Fullscreen / keyboard handling ---------------------------

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks a key as consumed, so the page never receives it.
            if (keyData == Keys.F11)
            {
                ToggleFullscreen(!_isFullscreen);
                return true;
            }
            // Escape is consumed only in fullscreen; otherwise it falls through to the page.
            if (keyData == Keys.Escape && _isFullscreen)
            {
                ToggleFullscreen(false);
                return true;
            }
            // Reloads the page only; unlike the tray item, it does not re-fetch the tray config.
            if (keyData == Keys.F5)
            {
                try { _webView?.CoreWebView2?.Reload(); } catch { }
                return true;
            }
            // Alt+Left/Right navigate back and forward.
            if (keyData == (Keys.Alt | Keys.Left))
            {
                try
                {
                    // CanGoBack is checked first, so the key is consumed silently when there is no
                    // history.
                    if (_webView?.CoreWebView2?.CanGoBack == true) _webView.CoreWebView2.GoBack();
                }
                catch { }
                return true;
            }
            if (keyData == (Keys.Alt | Keys.Right))
            {
                try
                {
                    if (_webView?.CoreWebView2?.CanGoForward == true) _webView.CoreWebView2.GoForward();
                }
                catch { }
                return true;
            }
            // All other keys keep their normal routing to the form and the web view.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ToggleFullscreen(bool enable)
        {
            // Calls that would not change the state return here, so repeated triggers are
            // harmless.
            if (_isFullscreen == enable) return;
            _isFullscreen = enable;

            SuspendLayout();
            if (enable)
            {
                // The previous border style, state and bounds are captured before anything
                // changes, so leaving fullscreen can restore them.
                _prevBorderStyle = FormBorderStyle;
                _prevWindowState = WindowState;
                _prevBounds = Bounds;
                FormBorderStyle = FormBorderStyle.None;
                // Forced to Normal before setting Bounds, because a maximized window keeps its
                // maximized size.
                WindowState = FormWindowState.Normal;
                // Covers the full bounds of the screen holding the window, including the taskbar
                // area.
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                // If the captured style was None, Sizable is used, so the window never comes back
                // without borders.
                FormBorderStyle = _prevBorderStyle == FormBorderStyle.None
                    ? FormBorderStyle.Sizable
                    : _prevBorderStyle;
                WindowState = _prevWindowState;
                // Bounds are restored only when the window was Normal and the saved width exceeds
                // 300.
                if (_prevWindowState == FormWindowState.Normal && _prevBounds.Width > 300)
                    Bounds = _prevBounds;
            }
            ResumeLayout();
        }

        // -------- Window bounds persistence --------------------------------

        private void RestoreWindowBounds()
        {
            try
            {
                // With no settings file, the window keeps the centred 1280×820 defaults.
                if (!File.Exists(_settingsPath)) return;
                string json = File.ReadAllText(_settingsPath);
                var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (dict == null) return;

                // A missing x, y, w or h key throws and the catch skips the whole restore.
                int x = Convert.ToInt32(dict["x"]);
                int y = Convert.ToInt32(dict["y"]);
                int w = Convert.ToInt32(dict["w"]);
                int h = Convert.ToInt32(dict["h"]);
                bool max = dict.ContainsKey("max") && Convert.ToBoolean(dict["max"]);

                // Bounds below the minimum size are ignored, but the maximized flag below still
                // applies.
                if (w >= 920 && h >= 620)
                {
                    Rectangle r = new Rectangle(x, y, w, h);
                    bool fits = false;
                    foreach (Screen scr in Screen.AllScreens)
                    {
                        // One intersecting working area is enough. Example: bounds saved on a
                        // monitor no longer attached intersect none, so the window stays centred.
                        if (scr.WorkingArea.IntersectsWith(r)) { fits = true; break; }
                    }
                    if (fits)
                    {
                        StartPosition = FormStartPosition.Manual;
                        Bounds = r;
                    }
                }
                if (max) WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        /// <summary>
        /// Writes the last normal bounds and the maximized flag as JSON. Errors are ignored.
        /// </summary>
        private void SaveWindowBounds()
        {
            try
            {
                Directory.CreateDirectory(_appDataDir);
                // RestoreBounds gives the normal-size rectangle while the window is minimized or
                // maximized.
                Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                var dict = new Dictionary<string, object>
                {
                    { "x", b.X },
                    { "y", b.Y },
                    { "w", b.Width },
                    { "h", b.Height },
                    { "max", WindowState == FormWindowState.Maximized }
                };
                // Example output: {"x":100,"y":50,"w":1280,"h":820,"max":false}.
                File.WriteAllText(_settingsPath, new JavaScriptSerializer().Serialize(dict));
            }
            catch { }
        }

        private void OnFormClosingHandler(object sender, FormClosingEventArgs e)
        {
            // Set before the event is signalled below, so the woken listener sees it and exits
            // instead of raising the window.
            _exiting = true;
            SaveWindowBounds();
            try
            {
                if (_trayIcon != null)
                {
                    // Hidden before disposal so the icon leaves the notification area right away.
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                }
            }
            catch { }
            try
            {
                // Set wakes the listener at once; disposing afterwards makes any later wait throw,
                // which ends its loop.
                if (_showEvent != null) { _showEvent.Set(); _showEvent.Dispose(); }
            }
            catch { }
        }

        /// <summary>
        /// Hands the URL to the shell so the user's default handler opens it; failures are ignored.
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
