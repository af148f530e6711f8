// Stand-in for the outside login library's service (see README, "Stand-ins"). It talks to the
// stand-in management server in stubs/ManagementServer over plain HTTP: a form goes to
// <url>/<action> and the reply is one word with its text, "refused <message>" for a refusal.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using Vmomi.Fault;
using VmomiSupport;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure
{
    public enum LoginCompletionStatus
    {
        ConnectionSuccess,
        ConnectionCancelled,
        InvalidUserID,
        ConnectionFailure
    }

    public delegate void LoginCompletedEventHandler(LoginWorker worker, LoginCompletedEventArgs args);

    public delegate void LoginProgressChangedEventHandler(LoginWorker worker, LoginProgressChangedEventArgs args);

    public class LoginCompletedEventArgs : EventArgs
    {
        internal LoginCompletedEventArgs(LoginCompletionStatus status, Exception error)
        {
            CompletionStatus = status;
            Error = error;
        }

        public LoginCompletionStatus CompletionStatus { get; private set; }
        public Exception Error { get; private set; }
    }

    public class LoginProgressChangedEventArgs : EventArgs
    {
        internal LoginProgressChangedEventArgs(string progressText)
        {
            ProgressText = progressText;
        }

        public string ProgressText { get; private set; }
    }

    /// <summary>The server could not be reached, did not answer in time, or is not the server.</summary>
    public class ConnectionError : Exception
    {
        public ConnectionError(string message, Exception cause) : base(message, cause)
        {
        }
    }

    /// <summary>The server's inventory has no root folder.</summary>
    public class EmptyInventoryException : Exception
    {
    }

    public static class LoginUtils
    {
        /// <summary>
        /// A service for url that identifies itself by spec; keepAlive lets its requests share a
        /// connection.
        /// </summary>
        public static VcService CreateNewService(string url, ClientSpec spec, bool keepAlive, out Assembly serviceAssembly)
        {
            VcService service = new VcServiceInternal(new Uri(url), spec, keepAlive);
            serviceAssembly = service.GetType().Assembly;
            return service;
        }
    }

    public static class LoginMain
    {
        /// <summary>
        /// Services of this library need no group: each logs in to one server on its own.
        /// </summary>
        public static void SetupMultiServiceGroup(VcServiceInternal service)
        {
        }
    }

    public class VcServiceInternal : VcService
    {
        internal VcServiceInternal(Uri url, ClientSpec spec, bool keepAlive) : base(url, spec, keepAlive)
        {
        }
    }

    public class VcService : IDisposable
    {
        private const int DefaultTimeoutMs = 100000;

        private readonly Uri _url;
        private readonly bool _keepAlive;
        private volatile string _session;

        internal VcService(Uri url, ClientSpec spec, bool keepAlive)
        {
            _url = url;
            _keepAlive = keepAlive;
            ClientSpec = spec;
            ServiceInstanceContent = new ServiceInstanceContent(new SessionManager(this, url));
        }

        /// <summary>Bounds each request; null keeps the default of 100 seconds.</summary>
        public int? TimeoutSecs { get; set; }

        /// <summary>Bounds a whole login when set.</summary>
        public int? AsyncTimeoutSecs { get; set; }

        public ServiceInstanceContent ServiceInstanceContent { get; private set; }

        public event LoginProgressChangedEventHandler LoginProgressChanged;

        internal ClientSpec ClientSpec { get; private set; }

        internal string Session
        {
            set { _session = value; }
        }

        /// <summary>
        /// Starts the login in the background. Progress and the one completion come back on the
        /// synchronization context of the calling thread.
        /// </summary>
        public LoginWorker StartLogin(LoginSpec spec, LoginCompletedEventHandler completed, bool profiling)
        {
            LoginWorker worker = new LoginWorker(this, spec, profiling);
            worker.ProgressChanged += (sender, e) =>
            {
                LoginProgressChangedEventHandler handler = LoginProgressChanged;
                if (handler != null)
                {
                    handler(worker, new LoginProgressChangedEventArgs((string)e.UserState));
                }
            };
            worker.RunWorkerCompleted += (sender, e) => completed(worker, LoginWorker.Outcome(e));
            worker.RunWorkerAsync();
            return worker;
        }

        /// <summary>Ends the server session if one is open.</summary>
        public void Dispose()
        {
            string session = _session;
            _session = null;
            if (session != null)
            {
                Call(_url, "logout", "session=" + Uri.EscapeDataString(session), "ended");
            }
        }

        internal string Call(Uri url, string action, string form, string expected)
        {
            HttpWebRequest request = CreateRequest(url, action, RequestTimeoutMs());
            if (form != null)
            {
                WriteForm(request, form);
            }
            return ReadReply(request, expected);
        }

        internal int RequestTimeoutMs()
        {
            return TimeoutSecs.HasValue ? TimeoutSecs.Value * 1000 : DefaultTimeoutMs;
        }

        internal HttpWebRequest CreateRequest(Uri url, string action, int timeoutMs)
        {
            HttpWebRequest request = WebRequest.CreateHttp(url.AbsoluteUri.TrimEnd('/') + "/" + action);
            request.UserAgent = ClientSpec.ProductName + "/" + ClientSpec.VersionNumber;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.KeepAlive = _keepAlive;
            return request;
        }

        /// <summary>Sends form as the request's body; this is where the connection is opened.</summary>
        internal void WriteForm(HttpWebRequest request, string form)
        {
            byte[] body = Encoding.UTF8.GetBytes(form);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = body.Length;
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            catch (WebException e)
            {
                throw new ConnectionError(e.Message, e);
            }
        }

        /// <summary>
        /// Waits for the reply and gives the text after the expected word. A refusal throws
        /// InvalidLogin; no reply, or one that is not the server's, throws ConnectionError.
        /// </summary>
        internal string ReadReply(HttpWebRequest request, string expected)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                response = (HttpWebResponse)e.Response;
                if (response == null)
                {
                    throw new ConnectionError(e.Message, e);
                }
            }
            using (response)
            {
                string body = new StreamReader(response.GetResponseStream()).ReadToEnd().Trim();
                ClientSpec.Log.Trace(Log.QuickServerEnabled, request.Method + " " + request.RequestUri.AbsolutePath + ": " + (int)response.StatusCode);
                string[] reply = body.Split(new[] { ' ' }, 2);
                string text = reply.Length > 1 ? reply[1] : "";
                if (response.StatusCode == HttpStatusCode.OK && reply[0] == expected)
                {
                    return text;
                }
                if (response.StatusCode == HttpStatusCode.Forbidden && reply[0] == "refused")
                {
                    throw new InvalidLogin(text);
                }
                throw new ConnectionError("The reply from " + request.RequestUri.Authority + " is not the management server's (HTTP " + (int)response.StatusCode + ").", null);
            }
        }
    }
}

namespace VmomiSupport
{
    public class ServiceInstanceContent
    {
        internal ServiceInstanceContent(SessionManager sessionManager)
        {
            SessionManager = sessionManager;
        }

        public SessionManager SessionManager { get; private set; }
    }

    public class SessionManager
    {
        private readonly VirtualInfrastructure.VcService _service;
        private readonly Uri _url;

        internal SessionManager(VirtualInfrastructure.VcService service, Uri url)
        {
            _service = service;
            _url = url;
        }

        /// <summary>The locales the server has messages in; no login is needed.</summary>
        public StringArray GetMessageLocaleList()
        {
            string locales = _service.Call(_url, "locales", null, "locales");
            return new StringArray(locales.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
