using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the settings folder and the Windows Forms message queue.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalriTec.Tests
{
    /// <summary>An HTTP server on 127.0.0.1 that gives every request the same reply and keeps what it was sent.</summary>
    internal sealed class Responder : IDisposable
    {
        // Nothing listens on port 1.
        public const string Unreachable = "http://127.0.0.1:1";
        private readonly HttpListener _listener = new HttpListener();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly string Url;
        public int Status = 200;
        public string Body = "{}";

        public Responder()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(ar);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }

            var request = context.Request;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                Requests.Enqueue(request.HttpMethod + " " + request.Url.AbsolutePath + " " +
                                 request.Headers["X-License-Key"] + " " + reader.ReadToEnd());
            }

            var bytes = Encoding.UTF8.GetBytes(Body);
            context.Response.StatusCode = Status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// Points the application-data folder (XDG_CONFIG_HOME under Mono) at a new temporary folder, and
    /// puts back the thread's synchronization context that Ui.Show or Program.Main replaced.
    /// </summary>
    internal sealed class TempSettings : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly SynchronizationContext _previous = SynchronizationContext.Current;

        public TempSettings()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        public string ConfigFile => Path.Combine(Folder, "DalriTec", "config.json");

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(_previous);
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }

    /// <summary>
    /// Keeps what an await posts back until Ui.WaitUntil runs it on the test thread. Mono's
    /// WindowsFormsSynchronizationContext posts to the thread that first made one, which need
    /// not be the thread a test runs on.
    /// </summary>
    internal sealed class TestThreadContext : SynchronizationContext
    {
        public readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();

        public override void Post(SendOrPostCallback callback, object state)
        {
            Posted.Enqueue(() => callback(state));
        }
    }

    internal static class Ui
    {
        /// <summary>Shows the form; its awaits then come back to this thread, as under Application.Run.</summary>
        public static void Show(Form form)
        {
            form.Show();
            // Set after Show, which installs Mono's own context.
            SynchronizationContext.SetSynchronizationContext(new TestThreadContext());
        }

        public static void WaitUntil(Func<bool> done)
        {
            var deadline = DateTime.Now.AddSeconds(20);
            var context = (TestThreadContext)SynchronizationContext.Current;
            while (!done() && DateTime.Now < deadline)
            {
                Action posted;
                while (context.Posted.TryDequeue(out posted))
                {
                    posted();
                }

                Application.DoEvents();
                Thread.Sleep(10);
            }

            Assert.True(done(), "timed out");
        }

        /// <summary>What the card reader's Enter does in the focused box.</summary>
        public static void PressEnter(Control control)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        public static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public static T Find<T>(Control parent) where T : Control
        {
            return All(parent).OfType<T>().First();
        }

        public static bool Shows(Control parent, string text)
        {
            return All(parent).Any(c => c.Text.Contains(text));
        }
    }
}
