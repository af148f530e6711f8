// Stand-in for the outside login library's background login (see README, "Stand-ins").
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using Vmomi.Fault;
using VmomiSupport;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure
{
    /// <summary>
    /// Sends one login to the server: by password, by the clone ticket in place of the password,
    /// or, with passthrough, as the current system account with no password.
    /// </summary>
    public class LoginWorker : BackgroundWorker
    {
        private readonly VcService _service;
        private readonly LoginSpec _spec;
        private readonly bool _profiling;
        private volatile HttpWebRequest _request;
        private DateTime? _deadline;

        internal LoginWorker(VcService service, LoginSpec spec, bool profiling)
        {
            _service = service;
            _spec = spec;
            _profiling = profiling;
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
        }

        /// <summary>Asks the login to stop, aborting a request that waits for its answer.</summary>
        public new void CancelAsync()
        {
            base.CancelAsync();
            HttpWebRequest request = _request;
            if (request != null)
            {
                request.Abort();
            }
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            if (_service.AsyncTimeoutSecs.HasValue)
            {
                _deadline = DateTime.UtcNow.AddSeconds(_service.AsyncTimeoutSecs.Value);
            }
            try
            {
                Step("Connecting to " + _service.ClientSpec.InformalServerName, () =>
                {
                    _request = _service.CreateRequest(_spec.Url, "login", RequestTimeoutMs());
                    _service.WriteForm(_request, LoginForm());
                });
                Step("Logging in as " + UserName(), () => _service.Session = _service.ReadReply(_request, "session"));
            }
            catch (Exception) when (CancellationPending)
            {
            }
            e.Cancel = CancellationPending;
        }

        internal static LoginCompletedEventArgs Outcome(RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return new LoginCompletedEventArgs(LoginCompletionStatus.ConnectionCancelled, null);
            }
            if (e.Error is InvalidLogin)
            {
                return new LoginCompletedEventArgs(LoginCompletionStatus.InvalidUserID, e.Error);
            }
            if (e.Error != null)
            {
                return new LoginCompletedEventArgs(LoginCompletionStatus.ConnectionFailure, e.Error);
            }
            return new LoginCompletedEventArgs(LoginCompletionStatus.ConnectionSuccess, null);
        }

        private void Step(string text, Action work)
        {
            if (CancellationPending)
            {
                return;
            }
            ReportProgress(0, text);
            Stopwatch watch = Stopwatch.StartNew();
            work();
            if (_profiling)
            {
                _service.ClientSpec.Log.Trace(Log.Profiling, text + ": " + watch.ElapsedMilliseconds + " ms");
            }
        }

        private int RequestTimeoutMs()
        {
            int timeoutMs = _service.RequestTimeoutMs();
            if (_deadline.HasValue)
            {
                double leftMs = (_deadline.Value - DateTime.UtcNow).TotalMilliseconds;
                if (leftMs <= 0)
                {
                    throw new ConnectionError("The login did not finish within " + _service.AsyncTimeoutSecs + " seconds.", null);
                }
                timeoutMs = (int)Math.Min(timeoutMs, leftMs);
            }
            return timeoutMs;
        }

        private string UserName()
        {
            return _spec.UsePassthroughAuth ? Environment.UserName : _spec.UserName;
        }

        private string LoginForm()
        {
            string form = "user=" + Escape(UserName()) + "&locale=" + Escape(_spec.Locale);
            LoginSpecInternal internalSpec = _spec as LoginSpecInternal;
            if (_spec.UsePassthroughAuth)
            {
                return form + "&passthrough=yes";
            }
            if (internalSpec != null && internalSpec.AuthenticationTicketSource != null)
            {
                return form + "&ticket=" + Escape(internalSpec.AuthenticationTicketSource.Ticket);
            }
            return form + "&password=" + Escape(Plain(_spec.Password));
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        private static string Plain(SecureString secure)
        {
            if (secure == null)
            {
                return null;
            }
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }
    }
}
