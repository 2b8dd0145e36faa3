using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

// The program's windows share one X connection and the single-instance event: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObdaLor.Tests
{
    // An HTTP server on 127.0.0.1 standing in for the site: it serves Pages by path and keeps
    // each request as "path | User-Agent | Accept-Language".
    internal sealed class TestSite : IDisposable
    {
        public readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;
        private readonly HttpListener _listener = new HttpListener();

        public TestSite(bool start = true)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            if (start) Start();
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = _listener.GetContext();
                        string path = c.Request.Url.AbsolutePath, body;
                        lock (Requests) Requests.Add(path + " | " + c.Request.UserAgent + " | " + c.Request.Headers["Accept-Language"]);
                        c.Response.StatusCode = Pages.TryGetValue(path, out body) ? 200 : 404;
                        var bytes = Encoding.UTF8.GetBytes(body ?? "not found");
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                }
                catch { /* the listener was stopped */ }
            }) { IsBackground = true }.Start();
        }

        public int Hits(string path)
        {
            lock (Requests) return Requests.Count(r => r.StartsWith(path + " |"));
        }

        public string FirstRequest(string path)
        {
            lock (Requests) return Requests.Find(r => r.StartsWith(path + " |"));
        }

        public static string Page(string title, string body = "")
        {
            return "<html><head><title>" + title + "</title></head><body>" + body + "</body></html>";
        }

        public void Dispose() { _listener.Close(); }
    }

    internal static class Ui
    {
        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "obdalor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Pumps the UI thread until the condition holds; fails after 20 seconds.
        public static void Until(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("Timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // Pumps the UI for a moment, for checks that something did not happen.
        public static void Settle()
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 700) { Application.DoEvents(); Thread.Sleep(20); }
        }

        // Opens MainForm as Program does, with its awaits continuing on this thread's message loop.
        public static MainForm Open(string url, Action<MainForm> beforeShow = null)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new MainForm(url);
            beforeShow?.Invoke(form);
            form.Show();
            Until(() => View(form).CoreWebView2 != null, "the browser");
            return form;
        }

        public static WebView2 View(Form form) { return form.Controls.OfType<WebView2>().Single(); }

        public static void Loaded(Form form, string path)
        {
            Until(() => View(form).Source != null && View(form).Source.AbsolutePath == path, path);
        }

        public static void Click(Form form, string text)
        {
            var page = View(form).Controls[0];
            page.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        public static void Key(Form form, Keys keys)
        {
            var msg = new Message();
            typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { msg, keys });
        }

        public static T Field<T>(Form form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        // Closes every window the test opened, the stand-in's popups included.
        public static void CloseAll()
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            Application.DoEvents();
        }
    }
}
