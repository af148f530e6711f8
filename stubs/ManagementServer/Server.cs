// Stand-in for the management server (see README, "Stand-ins"): plain HTTP on 127.0.0.1, one
// account, sessions kept in memory. A form goes to <path>/<action>; the reply is one word and its
// text: "session <key>", "ended", "locales <list>", or "refused <message>" with HTTP 403.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ManagementServer
{
    public class Server : IDisposable
    {
        private static readonly string[] Locales = { "en", "de", "fr", "ja", "zh_CN" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _user;
        private readonly string _password;
        private readonly TextWriter _output;
        private readonly Dictionary<string, string> _sessionUsers = new Dictionary<string, string>();

        /// <summary>Listens on 127.0.0.1:port and prints a line to output for each request.</summary>
        public Server(int port, string user, string password, TextWriter output)
        {
            _user = user;
            _password = password;
            _output = output;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: ManagementServer.exe <port> <user> <password>");
                return 2;
            }
            using (new Server(int.Parse(args[0]), args[1], args[2], Console.Out))
            {
                Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/sdk for user " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string[] segments = context.Request.Url.Segments;
            string action = segments[segments.Length - 1];
            Dictionary<string, string> form = ReadForm(context.Request);
            string user = Field(form, "user");
            string answer;
            int status = 200;
            switch (action)
            {
                case "login":
                    answer = Login(form, ref user);
                    break;
                case "logout":
                    answer = Logout(Field(form, "session"), ref user);
                    break;
                case "locales":
                    answer = "locales " + string.Join(" ", Locales);
                    break;
                default:
                    status = 404;
                    answer = "no such request";
                    break;
            }
            if (answer.StartsWith("refused"))
            {
                status = 403;
            }
            lock (_output)
            {
                _output.WriteLine(action + " user=" + user + " locale=" + Field(form, "locale") + ": " + answer);
            }
            byte[] body = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private string Login(Dictionary<string, string> form, ref string user)
        {
            bool accepted;
            string ticket = Field(form, "ticket");
            if (Field(form, "passthrough") == "yes")
            {
                accepted = user == _user;
            }
            else if (ticket != null)
            {
                string ticketUser;
                lock (_sessionUsers)
                {
                    accepted = _sessionUsers.TryGetValue(ticket, out ticketUser);
                }
                if (!accepted)
                {
                    return "refused The session ticket is not that of an open session.";
                }
                user = ticketUser;
            }
            else
            {
                accepted = user == _user && Field(form, "password") == _password;
            }
            if (!accepted)
            {
                return "refused The user name or password is wrong.";
            }
            string session = Guid.NewGuid().ToString("N");
            lock (_sessionUsers)
            {
                _sessionUsers[session] = user;
            }
            return "session " + session;
        }

        private string Logout(string session, ref string user)
        {
            string sessionUser;
            lock (_sessionUsers)
            {
                if (session == null || !_sessionUsers.TryGetValue(session, out sessionUser))
                {
                    return "refused No such session.";
                }
                _sessionUsers.Remove(session);
            }
            user = sessionUser;
            return "ended";
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                form[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            return form;
        }

        private static string Field(Dictionary<string, string> form, string name)
        {
            string value;
            return form.TryGetValue(name, out value) ? value : null;
        }
    }
}
