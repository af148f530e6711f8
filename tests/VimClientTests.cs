/*
 * Tests VimClient logins end to end against a local Server. Each test starts the Server on a free
 * port, with the current user name and the password "secret". Launcher.Login runs StartUp, Login
 * and a message loop, and returns every status event; the last one is the final status, after
 * which the client is disposed. PopupMessagesEnabled is turned off for each test and back on in
 * Dispose, and tests that need boxes switch it on themselves. The Server writes its login and
 * logout lines to _serverOutput, which the tests read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EvteTo.Vim.Client.Common.Util;
using ManagementServer;
using VirtualInfrastructure;
using Xunit;

namespace EvteTo.Vim.Client.Tests
{
    public class VimClientTests : IDisposable
    {
        private static readonly string User = Environment.UserName;
        private readonly int _port = Launcher.FreePort();
        private readonly StringWriter _serverOutput = new StringWriter();
        private readonly Server _server;

        public VimClientTests()
        {
            _server = new Server(_port, User, "secret", _serverOutput);
            Dialogs.PopupMessagesEnabled = false;
        }

        public void Dispose()
        {
            _server.Dispose();
            Dialogs.PopupMessagesEnabled = true;
        }

        /// <summary>
        /// Builds the spec map that StartUp and Login read. A port of 0 selects this test's own
        /// Server, and any other port points elsewhere.
        /// </summary>
        private Dictionary<string, string> Map(string password, int port = 0)
        {
            return new Dictionary<string, string>
            {
                { "uri", "http://127.0.0.1:" + (port == 0 ? _port : port) + "/sdk" },
                { "username", User },
                { "password", password },
                { "locale", "de_DE" }
            };
        }

        private static Tuple<string, object> Final(List<Tuple<string, object>> events)
        {
            return events[events.Count - 1];
        }

        /// <summary>A listener that takes connections and never answers.</summary>
        private static TcpListener Silent()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Accepted clients are held in a list so their connections stay open and the client
            // keeps waiting for an answer. Stop ends the loop through the SocketException that
            // AcceptTcpClient then throws.
            new Thread(() =>
            {
                List<TcpClient> held = new List<TcpClient>();
                try
                {
                    while (true)
                    {
                        held.Add(listener.AcceptTcpClient());
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void RightPasswordLogsInAndDisposeLogsOut()
        {
            var events = Launcher.Login(Map("secret"), new string[0]);
            // Two status events come before Successful, and the second names the user.
            Assert.Equal(new[] { "Status", "Status", "Successful" }, events.ConvertAll(e => e.Item1));
            Assert.Equal("Logging in as " + User, events[1].Item2);
            Assert.Contains("login user=" + User + " locale=de_DE: session ", _serverOutput.ToString());
            // The logout line shows that disposing the client after the final status ends its
            // session.
            Assert.Contains("logout user=" + User, _serverOutput.ToString());
        }

        [Fact]
        public void WrongPasswordIsInvalidLoginWithTheServersMessage()
        {
            Dialogs.PopupMessagesEnabled = true;
            var events = Launcher.Login(Map("wrong"), new string[0]);
            // With boxes on, the third event carries the server's own refusal text.
            Assert.EndsWith(": The user name or password is wrong.", (string)events[2].Item2);
            Assert.Equal("InvalidLogin", Final(events).Item1);
            Assert.IsType<Vmomi.Fault.InvalidLogin>(Final(events).Item2);

            Dialogs.PopupMessagesEnabled = false;
            // SendLoginErrors is turned off from the status callback, so the final InvalidLogin
            // arrives without its exception.
            events = Launcher.Login(Map("wrong"), new string[0], (client, text) => client.SendLoginErrors = false);
            Assert.Equal(Tuple.Create("InvalidLogin", (object)null), Final(events));
        }

        [Fact]
        public void NoServerFailsWithConnectionErrorNamingTheHost()
        {
            Dialogs.PopupMessagesEnabled = true;
            // A port fresh from FreePort has no listener, so a box naming the host comes before
            // the final Failed carrying a ConnectionError.
            var events = Launcher.Login(Map("secret", Launcher.FreePort()), new string[0]);
            Assert.Equal("Box", events[1].Item1);
            Assert.Contains(": Error connecting to 127.0.0.1: ", (string)events[1].Item2);
            Assert.Equal("Failed", Final(events).Item1);
            Assert.IsType<ConnectionError>(Final(events).Item2);
        }

        [Fact]
        public void TicketOfAnOpenSessionOrPassthroughLogsInWithoutPassword()
        {
            string session;
            using (WebClient web = new WebClient())
            {
                // The Server answers a direct login with "session " followed by the ticket, and
                // the prefix is cut off below.
                session = web.UploadString("http://127.0.0.1:" + _port + "/sdk/login", "user=" + User + "&password=secret");
            }
            // The password is empty, so success can only come from the ticket.
            var map = Map("");
            map["sessionTicket"] = session.Substring("session ".Length);
            Assert.Equal("Successful", Final(Launcher.Login(map, new string[0])).Item1);

            map["sessionTicket"] = "no-such-session";
            Assert.Equal("InvalidLogin", Final(Launcher.Login(map, new string[0])).Item1);

            map = Map("");
            map["username"] = "someone-else";
            // With passthrough on, the login succeeds with no password and a user name the Server
            // was not given.
            map["usepassthroughauth"] = "yes";
            Assert.Equal("Successful", Final(Launcher.Login(map, new string[0])).Item1);
        }

        [Fact]
        public void TimeoutsFromTheMapAndTheCommandLineEndAWaitingLogin()
        {
            TcpListener silent = Silent();
            var map = Map("secret", ((IPEndPoint)silent.LocalEndpoint).Port);
            // The silent listener never answers, so only the one-second timeout from the map can
            // end the login.
            map["timeoutSecs"] = "1";
            Assert.Equal("Failed", Final(Launcher.Login(map, new string[0])).Item1);

            // The map's timeout is raised to 100 seconds so that the command line's one-second
            // value is what ends each wait.
            map["timeoutSecs"] = "100";
            Assert.Equal("Failed", Final(Launcher.Login(map, new[] { "-sync-timeout", "1" })).Item1);
            Assert.Equal("Failed", Final(Launcher.Login(map, new[] { "-async-timeout", "1" })).Item1);
            silent.Stop();
        }

        [Fact]
        public void CancelWhileTheLoginWaitsIsCancelled()
        {
            TcpListener silent = Silent();
            bool canCancel = false;
            var events = Launcher.Login(Map("secret", ((IPEndPoint)silent.LocalEndpoint).Port), new string[0], (client, text) =>
            {
                // The cancel is sent once the "Logging in" status arrives, while the request waits
                // on the silent listener, and CanCancel is read just before it.
                if (((string)text).StartsWith("Logging in"))
                {
                    canCancel = client.CanCancel;
                    client.CancelLogin();
                }
            });
            Assert.True(canCancel);
            Assert.Equal("Cancelled", Final(events).Item1);
            silent.Stop();
        }

        [Fact]
        public void LocaleListNeedsStartUpAndComesFromTheServer()
        {
            VimClient client = VimClient.CreateInstance();
            // Before StartUp, GetLocaleList throws.
            Assert.Throws<InvalidOperationException>(() => client.GetLocaleList());
            client.StartUp(Map("secret"), new string[0], (status, details) => { });
            // After StartUp, the list comes from the Server in the Server's order.
            Assert.Equal(new[] { "en", "de", "fr", "ja", "zh_CN" }, client.GetLocaleList());
        }

        [Fact]
        public void MissingUriOrUserNameIsRefused()
        {
            var map = Map("secret");
            map.Remove("uri");
            // A missing uri makes StartUp itself throw.
            Assert.Throws<ArgumentNullException>(() => VimClient.CreateInstance().StartUp(map, new string[0], (status, details) => { }));

            map = Map("secret");
            map.Remove("username");
            // A missing username gets past StartUp and ends the run with a box naming
            // specMap.username.
            var events = Launcher.Login(map, new string[0]);
            Assert.Equal("Box", Final(events).Item1);
            Assert.Contains("specMap.username", (string)Final(events).Item2);
        }
    }
}
