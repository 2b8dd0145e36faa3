using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ObdaLor.Tests
{
    // ObdaLor.exe started as the user starts it, with HOME (and so LocalApplicationData, the
    // Desktop and Mono's registry) in a temp folder.
    public class ProcessTests
    {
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
            // The uninstaller's helper runs through stubs/cmd.exe.
            psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(bin, "../../../../../stubs")) + ":" + psi.EnvironmentVariables["PATH"];
            return Process.Start(psi);
        }

        [Fact]
        public void StartOpensTheLastAcceptedUrlWithTheDesktopUserAgent()
        {
            using (var site = new TestSite())
            {
                site.Pages["/"] = TestSite.Page("Ana Sayfa");
                var app = Start(Ui.TempDir(), "--url=" + site.Url + " --url=https://example.org/");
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
            var home = Ui.TempDir();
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
    }
}
