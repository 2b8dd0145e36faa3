using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObdaLor.Tests
{
    // ObdaLor.exe started as the user starts it, with HOME (and so LocalApplicationData, the
    // Desktop and Mono's registry) in a temp folder. The asking uninstall runs in this process,
    // where its message boxes can be answered.
    public class ProcessTests
    {
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

        private static Process Start(string home, string args)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "ObdaLor.exe") + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = home,
            };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables["LANG"] = "tr_TR.UTF-8";
            // The uninstaller's helper runs through stubs/cmd.exe.
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + psi.EnvironmentVariables["PATH"];
            return Process.Start(psi);
        }

        [Fact]
        public void StartOpensTheLastAcceptedUrlWithTheDesktopUserAgent()
        {
            using (var site = new TestSite())
            {
                site.Pages["/"] = TestSite.Page("Ana Sayfa");
                var app = Start(Ui.TempDir(), "--url=" + site.Url + " --url=https://example.org/ --url=https://obdalor.com.example.org/");
                try
                {
                    Ui.Until(() => site.Hits("/") > 0 && site.Hits("/api/config") > 0, "the start page and /api/config");
                    Assert.Contains("ObdaLorDesktop/1.0.2", site.FirstRequest("/"));
                }
                finally { app.Kill(); }
            }
        }

        [Fact]
        public void SilentUninstallRemovesShortcutsRegistryEntryAndTheWholeFolder()
        {
            // A Turkish user name: the helper script must carry it in the OEM code page.
            var home = Path.Combine(Ui.TempDir(), "Şükrü Işık");
            var installDir = Path.Combine(home, ".local/share/ObdaLor");
            Directory.CreateDirectory(Path.Combine(installDir, "runtimes"));
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            foreach (var f in new[] { "ObdaLor.exe", "WebView2Loader.dll", "pencere.json" })
                File.WriteAllText(Path.Combine(installDir, f), "x");
            var shortcut = Path.Combine(home, "Desktop", "Kur'an Akademisi.lnk");
            File.WriteAllText(shortcut, "x");
            var key = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/obdalor");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"DisplayName\" type=\"string\">Kur'an Akademisi</value></values>");

            using (var app = Start(home, "--uninstall-silent"))
                Assert.True(app.WaitForExit(20000));
            Assert.False(File.Exists(shortcut));
            Assert.False(Directory.Exists(key));
            Ui.Until(() => !Directory.Exists(installDir), "the helper script to remove the folder");
        }

        [Fact]
        public void UninstallRemovesTheFilesOnlyAfterTheLastMessageIsClosed()
        {
            var data = Ui.TempDir();
            var installDir = Path.Combine(data, "ObdaLor");
            Directory.CreateDirectory(installDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            bool keptWhileShown = false;
            // Answers Yes to both questions; the farewell stays open for two seconds first.
            var answer = new System.Windows.Forms.Timer { Interval = 300 };
            answer.Tick += (_, __) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (box.Text == "Kur'an Akademisi") { Thread.Sleep(2000); keptWhileShown = Directory.Exists(installDir); }
                    box.Controls.OfType<Button>().First(b => b.Text == "Yes" || b.Text == "OK").PerformClick();
                }
            };
            answer.Start();
            Uninstaller.Run(false);
            answer.Dispose();
            Assert.True(keptWhileShown);
            Ui.Until(() => !Directory.Exists(installDir), "the helper script to remove the folder");
        }
    }
}
