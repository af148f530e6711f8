using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using VirtualInfrastructure.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvteTo.Vim.Client.Tests
{
    /// <summary>Drives VimClient the way a launcher does, on a Windows Forms thread of its own.</summary>
    public static class Launcher
    {
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static Launcher()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action work in UiWork.GetConsumingEnumerable())
                {
                    work();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs work on the tests' one Windows Forms thread: Mono posts the work of every
        /// WindowsFormsSynchronizationContext to the thread that made the first one.
        /// </summary>
        public static void OnUiThread(Action work)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        work();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                Assert.True(done.Wait(30000), "the work on the Windows Forms thread did not end");
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// StartUp, Login, then the message loop until the final status disposes the client. Each
        /// event comes back as its status and, when one came, its detail; a message box as "Box"
        /// and its caption and text. onStatus sees each "Status" text as it comes.
        /// </summary>
        public static List<Tuple<string, object>> Login(Dictionary<string, string> specMap, string[] args, Action<VimClient, object> onStatus = null)
        {
            List<Tuple<string, object>> events = new List<Tuple<string, object>>();
            OnUiThread(() =>
            {
                VimClient client = VimClient.CreateInstance();
                client.StartUp(specMap, args, (status, details) =>
                {
                    events.Add(Tuple.Create(status, details.Length > 0 ? details[0] : null));
                    if (status == "Status" && onStatus != null)
                    {
                        onStatus(client, details[0]);
                    }
                    else if (status != "Status")
                    {
                        client.Dispose();
                    }
                });
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                using (new BoxCloser(box => events.Add(Tuple.Create("Box", (object)box))))
                {
                    if (client.Login(specMap) == 0)
                    {
                        Application.Run();
                    }
                }
            });
            return events;
        }

        /// <summary>Reads the log while it is still open for writing.</summary>
        public static string ReadLog()
        {
            using (FileStream stream = new FileStream(Log.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Closes each message box that shows on this thread while it lives, and hands on its caption
    /// and text.
    /// </summary>
    public class BoxCloser : System.Windows.Forms.Timer
    {
        private readonly Action<string> _shown;

        public BoxCloser(Action<string> shown)
        {
            _shown = shown;
            Interval = 50;
            Start();
        }

        protected override void OnTick(EventArgs e)
        {
            foreach (Form form in Application.OpenForms)
            {
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                _shown(form.Text + ": " + (text != null ? text.GetValue(form) : null));
                form.Close();
                return;
            }
        }
    }
}
