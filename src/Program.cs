/*
 * Starts a single-instance WinForms window or, given an uninstall flag, removes the per-user
 * installation instead. Main first checks for --uninstall or --uninstall-silent and hands off to
 * Uninstaller.Run. Otherwise it reads an optional --url= start page, then takes a named mutex so
 * that a second launch only signals the running copy through a named event and exits. The
 * uninstaller closes other running copies, deletes shortcuts and the per-user uninstall registry
 * key, then writes and starts a temporary batch script that deletes the program files once this
 * process has exited.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObdaLor
{
    internal static class Program
    {
        // Windows'ta tek bir kez çalışmasını garantileyen mutex adı.
        private const string MutexName = "ObdaLorDesktopApp_SingleInstance_v1";
        // İkinci bir örnek açılınca ilk örnekle sinyalleşip onu öne getiren olay adı.
        internal const string ShowEventName = "ObdaLorDesktopApp_ShowWindow_v1";

        [STAThread]
        static void Main(string[] args)
        {
            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Kaldırma modu.
            if (args != null && args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(a, "--uninstall-silent", StringComparison.OrdinalIgnoreCase)))
            {
                // Silent wins when both flags are given, because Run gets true if any argument is
                // --uninstall-silent.
                Uninstaller.Run(args.Any(a => string.Equals(a, "--uninstall-silent", StringComparison.OrdinalIgnoreCase)));
                return;
            }

            // Stays null unless an accepted --url= argument is found; if several are accepted, the
            // last one wins because the loop keeps overwriting it.
            string startUrl = null;
            if (args != null)
            {
                foreach (var a in args)
                {
                    if (a.StartsWith("--url=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Substring(6) drops the six-character prefix --url=, so an argument of
                        // --url= followed by "  X  " yields "X".
                        var u = a.Substring(6).Trim();
                        // Only the site or a local loopback address is accepted as a start page.
                        // Any other value is dropped and startUrl stays null. The parsed host must
                        // be the named one, so a longer host such as obdalor.com.example.org fails.
                        Uri parsed;
                        if (Uri.TryCreate(u, UriKind.Absolute, out parsed) &&
                            (u.StartsWith("https://obdalor.com", StringComparison.OrdinalIgnoreCase) && parsed.Host == "obdalor.com" ||
                             u.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase) && parsed.Host == "127.0.0.1"))
                            startUrl = u;
                    }
                }
            }

            bool createdNew;
            // Passing true asks to own the mutex at once, and createdNew is false when another
            // process already holds the name. The using block keeps the mutex alive for the whole
            // Application.Run, which is what turns later launches away.
            using (var mutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    // Zaten çalışıyor — mevcut pencereyi öne getir ve çık.
                    try
                    {
                        // OpenExisting throws when no process has created the event. The empty
                        // catch then lets this copy exit without signalling.
                        using (var ev = EventWaitHandle.OpenExisting(ShowEventName))
                            ev.Set();
                    }
                    catch { }
                    return;
                }

                try
                {
                    Application.Run(new MainForm(startUrl));
                }
                catch (Exception ex)
                {
                    // Son çare: hatayı dosyaya yaz, kullanıcıyı bilgilendir.
                    try
                    {
                        // The log goes into the same per-user folder the uninstaller treats as the
                        // install directory, and each crash overwrites the previous log.
                        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaLor");
                        Directory.CreateDirectory(dir);
                        File.WriteAllText(Path.Combine(dir, "last-error.log"), ex.ToString());
                    }
                    catch { }
                    MessageBox.Show("Kur'an Akademisi başlatılırken beklenmeyen bir sorun oluştu:\n\n" + ex.Message,
                                    "Kur'an Akademisi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }

    internal static class Uninstaller
    {
        private const string UninstallRegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObdaLor";

        /// <summary>
        /// Runs inside an ordinary launch of the program, so its own executable stays locked until
        /// Main returns; that is why file removal is left to a script started at the very end.
        /// </summary>
        public static void Run(bool silent)
        {
            if (!silent)
            {
                var r = MessageBox.Show(
                    "Kur'an Akademisi masaüstü programını bilgisayarınızdan kaldırmak istiyor musunuz?",
                    "Kur'an Akademisi — Programı Kaldır",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                // Button2 makes No the default, so pressing Enter cancels, and any answer other
                // than Yes returns before anything is touched.
                if (r != DialogResult.Yes) return;
            }

            // Kullanıcı verilerini silmek ister mi? (Ders ilerlemesi, hatim, favoriler)
            bool removeData = silent; // sessiz kaldırmada varsayılan: verileri temizle
            if (!silent)
            {
                var d = MessageBox.Show(
                    "Kaydedilmiş ders, hatim ve favori verileriniz de silinsin mi?\n\n" +
                    "• Hayır derseniz ilerlemeniz korunur (tekrar kurduğunuzda kaldığınız yerden devam edersiniz).\n" +
                    "• Evet derseniz tüm yerel veriler tamamen temizlenir.",
                    "Kur'an Akademisi — Yerel Veriler",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2);
                removeData = (d == DialogResult.Yes);
            }

            // 1) Çalışan örnekleri kapat.
            try
            {
                var self = Process.GetCurrentProcess().Id;
                // The current process is skipped by id, since the uninstaller itself runs under
                // the same process name.
                foreach (var p in Process.GetProcessesByName("ObdaLor"))
                {
                    if (p.Id == self) continue;
                    // When CloseMainWindow returns false, for example because there is no window,
                    // the process is killed at once. Otherwise it gets up to 2000 ms to exit
                    // before Kill. A failure on one process is ignored, so the loop moves on to
                    // the next.
                    try { if (!p.CloseMainWindow() || !p.WaitForExit(2000)) p.Kill(); } catch { }
                }
                // Gives closed or killed processes 350 ms to release their file locks before
                // deletion starts.
                Thread.Sleep(350);
            }
            catch { }

            // 2) Kısayollar + başlat menüsü.
            var desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Kur'an Akademisi.lnk");
            // Both a start-menu folder and a loose shortcut under Programs are removed. Missing
            // items are simply skipped by the helpers.
            var startGroup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Kur'an Akademisi");
            var startLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Kur'an Akademisi.lnk");
            TryDeleteFile(desktopLnk);
            TryDeleteFile(startLnk);
            TryDeleteDir(startGroup);

            // 3) "Programlar ve Özellikler" kaydı.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallRegPath, false); } catch { }

            // 4) Uygulama dosyalarını sil — EXE açık olduğu için geciktirmeli yardımcı betikle.
            var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaLor");
            // Eight hex characters of a new GUID give the script a distinct name in the temp
            // folder.
            var helper = Path.Combine(Path.GetTempPath(), "ka_uninstall_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".cmd");

            string cmd;
            // With data removal the whole install folder goes, including the error log and
            // anything else inside it. Otherwise only the listed program files and the runtimes
            // folder are deleted, and the folder keeps everything else.
            if (removeData)
            {
                // Pinging the loopback address with two echoes waits about one second. %~f0
                // expands to the script's own full path, so the last line deletes the script
                // itself, and 2>nul hides any errors.
                cmd = "@echo off\r\n" +
                      "ping 127.0.0.1 -n 2 >nul\r\n" +
                      "rmdir /s /q \"" + installDir + "\" 2>nul\r\n" +
                      "del /f /q \"%~f0\" 2>nul\r\n";
            }
            else
            {
                cmd = "@echo off\r\n" +
                      "ping 127.0.0.1 -n 2 >nul\r\n" +
                      "del /f /q \"" + Path.Combine(installDir, "ObdaLor.exe") + "\" 2>nul\r\n" +
                      "del /f /q \"" + Path.Combine(installDir, "ObdaLor.exe.config") + "\" 2>nul\r\n" +
                      "del /f /q \"" + Path.Combine(installDir, "Microsoft.Web.WebView2.Core.dll") + "\" 2>nul\r\n" +
                      "del /f /q \"" + Path.Combine(installDir, "Microsoft.Web.WebView2.WinForms.dll") + "\" 2>nul\r\n" +
                      "del /f /q \"" + Path.Combine(installDir, "WebView2Loader.dll") + "\" 2>nul\r\n" +
                      "del /f /q \"" + Path.Combine(installDir, "app.ico") + "\" 2>nul\r\n" +
                      "rmdir /s /q \"" + Path.Combine(installDir, "runtimes") + "\" 2>nul\r\n" +
                      "del /f /q \"%~f0\" 2>nul\r\n";
            }

            // The farewell comes before the helper starts, so its one-second wait begins only when
            // this process is about to exit and its files are no longer locked.
            if (!silent)
            {
                MessageBox.Show("Kur'an Akademisi bilgisayarınızdan kaldırıldı. Tekrar görüşmek üzere!",
                    "Kur'an Akademisi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            try
            {
                // Written in the OEM code page, which cmd.exe uses to read batch files, so paths
                // with Turkish letters come through.
                File.WriteAllText(helper, cmd, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + helper + "\"",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // The script is started without waiting. Run then returns and Main exits,
                // unlocking the executable for the script's delete commands. A failure to write or
                // start the script is swallowed, which leaves the program files in place.
                Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Both helpers skip missing paths and swallow errors such as locked files, so one failed
        /// removal never stops the remaining steps; TryDeleteDir deletes recursively.
        /// </summary>
        private static void TryDeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        private static void TryDeleteDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
    }
}
