using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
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
        /// event comes back as its status and, when one came, its detail.
        /// </summary>
        public static List<Tuple<string, object>> Login(Dictionary<string, string> specMap, string[] args, Action<VimClient> afterLogin = null)
        {
            List<Tuple<string, object>> events = new List<Tuple<string, object>>();
            OnUiThread(() =>
            {
                VimClient client = VimClient.CreateInstance();
                client.StartUp(specMap, args, (status, details) =>
                {
                    events.Add(Tuple.Create(status, details.Length > 0 ? details[0] : null));
                    if (status != "Status")
                    {
                        client.Dispose();
                    }
                });
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                client.Login(specMap);
                if (afterLogin != null)
                {
                    afterLogin(client);
                }
                Application.Run();
            });
            return events;
        }

        /// <summary>
        /// Closes the next message box that shows on this thread; the result gives its caption and
        /// text, or null while none has shown.
        /// </summary>
        public static Func<string> CloseNextBox()
        {
            string box = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    box = form.Text + ": " + (text != null ? text.GetValue(form) : null);
                    timer.Stop();
                    form.Close();
                    break;
                }
            };
            timer.Start();
            return () => box;
        }
    }
}
