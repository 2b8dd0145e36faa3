using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObdaLor.Tests
{
    // MainForm as Program builds it, on the WebView2 stand-in, against a test site, with
    // LocalApplicationData (XDG_DATA_HOME under Mono) in a temp folder.
    public class MainFormTests : IDisposable
    {
        private readonly string _data = Ui.TempDir();
        private readonly TestSite _site = new TestSite();

        public MainFormTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
            _site.Pages["/"] = TestSite.Page("Ana Sayfa",
                "<a href='/ikinci'>İkinci</a>" +
                "<button onclick=\"window.chrome.webview.postMessage('focus-window')\">Öne</button>" +
                "<button onclick=\"document.documentElement.requestFullscreen()\">Video</button>" +
                "<button onclick=\"document.exitFullscreen()\">Videodan çık</button>");
            _site.Pages["/ikinci"] = TestSite.Page("İkinci Sayfa — Kur'an Akademisi");
        }

        public void Dispose()
        {
            Ui.CloseAll();
            _site.Dispose();
            Directory.Delete(_data, true);
        }

        private MainForm OpenHome()
        {
            var form = Ui.Open(_site.Url);
            Ui.Loaded(form, "/");
            return form;
        }

        [Fact]
        public void BrowseHidesTheSplashAndTitlesTheWindowOnce()
        {
            var form = OpenHome();
            Assert.False(Ui.Field<Panel>(form, "_splashPanel").Visible);
            Assert.Equal("Ana Sayfa — Kur'an Akademisi", form.Text);
            Assert.EndsWith("ObdaLorDesktop/1.0.2 | tr-TR", _site.FirstRequest("/"));
            Assert.True(Directory.Exists(Path.Combine(_data, "ObdaLor", "Veri")));

            Ui.Click(form, "İkinci");
            Ui.Loaded(form, "/ikinci");
            Assert.Equal("İkinci Sayfa — Kur'an Akademisi", form.Text);
        }

        [Fact]
        public void OfflinePageShowsTheErrorAndItsButtonLoadsTheStartUrl()
        {
            using (var down = new TestSite(start: false))
            {
                down.Pages["/"] = TestSite.Page("Ana Sayfa");
                var form = Ui.Open(down.Url);
                Ui.Until(() => Ui.View(form).Source?.Scheme == "data", "the offline page");
                Assert.Equal("Bağlantı Bekleniyor — Kur'an Akademisi", form.Text);
                Assert.Contains("CannotConnect", Ui.View(form).Controls[0].Controls[0].Text);

                down.Start();
                Ui.Click(form, "↻ Yeniden Bağlan");
                Ui.Loaded(form, "/");
                Assert.Equal("Ana Sayfa — Kur'an Akademisi", form.Text);
            }
        }

        [Fact]
        public void NewWindowsStayInTheAppOnlyForAppHostsAndSignInPopups()
        {
            _site.Pages["/"] = TestSite.Page("Ana Sayfa",
                "<a href='/ikinci' target='_blank'>uygulama</a>" +
                "<a href='/giris-tamamla?kod=1' target='_blank'>giriş</a>" +
                "<a href='https://example.org/' target='_blank'>dış</a>" +
                "<a href='mailto:bilgi@example.org' target='_blank'>posta</a>" +
                "<a href='https://accounts.google.com/signin' target='_blank'>google</a>");
            var form = OpenHome();
            var handled = new List<bool>();
            Ui.View(form).CoreWebView2.NewWindowRequested += (_, e) => handled.Add(e.Handled);
            int windows = Application.OpenForms.Count;

            foreach (var link in new[] { "giriş", "dış", "posta", "google" }) Ui.Click(form, link);
            Assert.Equal(new[] { true, true, true, false }, handled);
            // Only Google's sign-in opened a popup inside the app.
            Assert.Equal(windows + 1, Application.OpenForms.Count);

            Ui.Click(form, "uygulama");
            Ui.Loaded(form, "/ikinci");
            Assert.True(handled.Last());
            Assert.Equal(0, _site.Hits("/giris-tamamla"));
        }

        [Fact]
        public void FocusWindowMessageRestoresAMinimizedWindow()
        {
            var form = OpenHome();
            form.WindowState = FormWindowState.Minimized;
            Ui.Until(() => form.WindowState == FormWindowState.Minimized, "the window to minimize");
            Ui.Click(form, "Öne");
            Ui.Until(() => form.WindowState == FormWindowState.Normal, "the window to come back");
        }

        [Fact]
        public void FullscreenFollowsF11EscAndThePageAndRestoresTheFrame()
        {
            var form = OpenHome();
            var before = form.Bounds;
            Ui.Key(form, Keys.F11);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);
            Ui.Key(form, Keys.Escape);
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            Assert.Equal(before, form.Bounds);

            Ui.Click(form, "Video");
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Ui.Click(form, "Videodan çık");
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        }

        [Fact]
        public void KeysGoBackForwardAndReload()
        {
            var form = OpenHome();
            Ui.Click(form, "İkinci");
            Ui.Loaded(form, "/ikinci");
            Ui.Key(form, Keys.Alt | Keys.Left);
            Ui.Loaded(form, "/");
            Ui.Key(form, Keys.Alt | Keys.Right);
            Ui.Loaded(form, "/ikinci");
            int hits = _site.Hits("/ikinci");
            Ui.Key(form, Keys.F5);
            Ui.Until(() => _site.Hits("/ikinci") > hits, "the reload");
        }

        [Fact]
        public void DownloadIsSavedInTheDownloadsFolder()
        {
            string name = "liste-" + Guid.NewGuid().ToString("N") + ".txt";
            _site.Pages["/" + name] = "Elif, Be, Te";
            _site.Pages["/"] = TestSite.Page("Ana Sayfa", "<a href='/" + name + "' download>indir</a>");
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            bool made = !Directory.Exists(downloads);
            Directory.CreateDirectory(downloads);
            var file = Path.Combine(downloads, name);
            try
            {
                Ui.Click(OpenHome(), "indir");
                Ui.Until(() => File.Exists(file) && File.ReadAllText(file) == "Elif, Be, Te", "the downloaded file");
            }
            finally
            {
                File.Delete(file);
                if (made) Directory.Delete(downloads);
            }
        }

        [Fact]
        public void TrayFollowsTheServerConfigAndKeepsItWhenTheRequestFails()
        {
            _site.Pages["/elifba.html"] = TestSite.Page("Elifba");
            _site.Pages["/api/config"] = "{\"hadisGoster\":false,\"ozelMenuler\":[" +
                "{\"baslik\":\"Yıldızlı\",\"url\":\"/a\"},{\"baslik\":\"Sade\",\"url\":\"/b\",\"ikon\":\"\"}," +
                "{\"baslik\":\"Adressiz\"},{\"url\":\"/c\"},{\"baslik\":\"Kapalı\",\"url\":\"/d\",\"aktif\":false}]}";
            var sections = new[] { "49 Video Ders (Ana Sayfa)", "Sesli Elifba Kitabı", "Özel Tilavetler & Yâsîn",
                "Kâbe & Medine İmamları", "Esmâü'l-Hüsnâ (99 İsim)", "Sahîh Hadîs-i Şerîfler",
                "Namaz Duaları & Sureler", "Başarı Hikayeleri & Hatim" };
            var tail = new[] { "", "Sayfayı & Menüleri Yenile (F5)", "Tam Ekran Aç / Kapat (F11)", "", "Çıkış" };
            Func<MainForm, ToolStripItem[]> menu = f => Ui.Field<ContextMenuStrip>(f, "_trayMenu").Items.Cast<ToolStripItem>().ToArray();
            Func<MainForm, string[]> texts = f => menu(f).Select(i => i.Text).ToArray();

            var form = Ui.Open(_site.Url, f => Assert.Equal(new[] { "Kur'an Akademisi'ni Göster", "" }.Concat(sections).Concat(tail), texts(f)));
            var configured = new[] { "Kur'an Akademisi'ni Göster", "" }.Concat(sections.Where(s => !s.StartsWith("Sahîh")))
                .Concat(new[] { "", "✦ Yıldızlı", "Sade" }).Concat(tail).ToArray();
            Ui.Until(() => texts(form).SequenceEqual(configured), "the configured menu");

            menu(form).Single(i => i.Text == "Sesli Elifba Kitabı").PerformClick();
            Ui.Loaded(form, "/elifba.html");

            _site.Pages.Remove("/api/config");
            menu(form).Single(i => i.Text.StartsWith("Sayfayı")).PerformClick();
            Ui.Until(() => _site.Hits("/api/config") == 2, "the second config request");
            Ui.Settle();
            Assert.Equal(configured, texts(form));
        }

        [Fact]
        public void WindowBoundsAreSavedAndOnlyUsableOnesRestored()
        {
            var form = Ui.Open(_site.Url);
            form.Bounds = new Rectangle(40, 30, 1000, 700);
            form.Close();
            form = Ui.Open(_site.Url);
            Assert.Equal(new Rectangle(40, 30, 1000, 700), form.Bounds);
            form.Close();

            File.WriteAllText(Path.Combine(_data, "ObdaLor", "pencere.json"), "{\"x\":40,\"y\":30,\"w\":900,\"h\":600,\"max\":false}");
            Assert.Equal(new Size(1280, 820), Ui.Open(_site.Url).Size);
        }

        [Fact]
        public void SecondStartSignalBringsTheWindowBack()
        {
            var form = OpenHome();
            form.WindowState = FormWindowState.Minimized;
            Ui.Until(() => form.WindowState == FormWindowState.Minimized, "the window to minimize");
            // Under Mono named handles are process-local, so the signal is sent from this process.
            using (var signal = EventWaitHandle.OpenExisting(Program.ShowEventName)) signal.Set();
            Ui.Until(() => form.WindowState == FormWindowState.Normal, "the window to come back");
        }
    }
}
