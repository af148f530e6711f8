/*
 * Runs a login on behalf of a launcher that passes settings as a string map. StartUp must come
 * first: it parses the arguments, builds the connection from "uri", creates the shared logger,
 * writes a log header and creates the service. Login then builds a LoginSpec, applies the timeouts
 * and starts an asynchronous worker. Progress and completion come back as events, and they reach
 * the LoginEventHandler as strings: "Status", "Successful", "Cancelled", "InvalidLogin" and
 * "Failed". On a failed connection or an invalid user, the service is disposed and an error dialog
 * is shown. _commandLine and _logger are static, so all instances share them.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;

using EvteTo.Vim.Client.Common.Localization;
using EvteTo.Vim.Client.Common.Util;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.Exceptions;

using VmomiSupport;
using VCLogin = VirtualInfrastructure.LoginUtils;
using VirtualInfrastructure;
using VirtualInfrastructure.Soap;


namespace EvteTo.Vim.Client
{
    public class VimClient : IDisposable
    {
        /// <summary>
        /// Created once per process by CreateLogger and then reused by every later StartUp.
        /// </summary>
        static Logger _logger;

        /// <summary>
        /// Null until StartLogin returns; CanCancel reports exactly this.
        /// </summary>
        LoginWorker _worker;
        /// <summary>
        /// Static because the static CreateClientSpec reads it; each StartUp, on any instance,
        /// replaces it.
        /// </summary>
        static CommandLine _commandLine;
        VcService _service;
        LoginEventHandler _handler;
        private bool _sendLoginErrors = true;

        /// <summary>
        /// Kept so the connection-error prompt can name the host.
        /// </summary>
        private Uri _uri;

        public static VimClient CreateInstance()
        {
            return new VimClient();
        }

        private VimClient()
        {
        }

        /// <summary>
        /// The order matters: the arguments must be parsed and the logger created before
        /// CreateClientSpec reads both. A missing "uri" throws from GetConnectionSpec, and a
        /// malformed one throws from the Uri constructor.
        /// </summary>
        public void StartUp(Dictionary<string, string> specMap, string[] arguments, LoginEventHandler handler)
        {
            _handler = handler;

            _commandLine = new CommandLine();
            _commandLine.ParseCommandLine(arguments);

            ConnectionSpec connectionSpec = GetConnectionSpec(specMap);
            _uri = connectionSpec.Url;

            CreateLogger();

            string userName = null;

            // A missing "username" leaves userName null, and the header records it as null.
            specMap.TryGetValue("username", out userName);
            WriteLogHeader(userName, connectionSpec.Url.ToString());
            
            ClientSpec spec = CreateClientSpec();

            Assembly defaultAssembly;
            _service = VCLogin.CreateNewService(connectionSpec.Url.OriginalString, spec, false, out defaultAssembly);

            if (_service.GetType().Assembly != typeof(LoginMain).Assembly)
            {
                LoginMain.SetupMultiServiceGroup(_service as VcServiceInternal);
            }
        }

        /// <summary>
        /// Returns 0 once the login has been started and 1 if building the spec or starting the
        /// login threw; the login's outcome arrives later through the handler. Any exception is
        /// shown in a dialog before 1 is returned. If StartUp was not called, the failure is caught
        /// the same way.
        /// </summary>
        public int Login(Dictionary<string, string> specMap, SecureString password)
        {
            try {
                LoginSpec spec = GetLoginSpec(specMap, password);
                
                // A command-line sync timeout overrides the map's "timeoutSecs". The map value is
                // used only if it parses as an int, so "60" gives 60, while "abc" leaves the
                // service's timeout untouched.
                if (_commandLine.SyncTimeout != null)
                {
                    _service.TimeoutSecs = _commandLine.SyncTimeout;
                }
                else
                {
                    string timeout = null;
                    specMap.TryGetValue("timeoutSecs", out timeout);
                    if (!string.IsNullOrEmpty(timeout))
                    {
                        int value = 0;
                        if (int.TryParse(timeout, out value))
                        {
                            _service.TimeoutSecs = value;
                        }
                    }
                }
                // Assigned even when null, that is, when no valid --async-timeout was given.
                _service.AsyncTimeoutSecs = _commandLine.AsyncTimeout;

                // Each call adds another subscription to the service event.
                _service.LoginProgressChanged += new LoginProgressChangedEventHandler(Worker_ProgressChanged);
                _worker = _service.StartLogin(spec, new LoginCompletedEventHandler(Worker_RunWorkerCompleted), _commandLine.Profiling);

            } catch (Exception e){
                Dialogs.ShowException(e);
                return 1; 
            }
            // Runs only after the login started, so the log file opens in an external process
            // while the login is still running.
            if( _commandLine.DumpLogOnExit )
            {
                Process.Start("notepad", Log.FileName);
            }
            return 0;
        }

        /// <summary>
        /// Copies the "password" entry into a SecureString; a missing or empty entry gives an empty
        /// SecureString. The SecureString is disposed when this method returns.
        /// </summary>
        public int Login(Dictionary<string, string> specMap)
        {
            SecureString securePassword = null;
            try
            {
                string password = null;
                if (specMap.TryGetValue("password", out password) && !String.IsNullOrEmpty(password))
                {
                    securePassword = new SecureString();
                    foreach (char c in password)
                    {
                        securePassword.AppendChar(c);
                    }
                }

                if (securePassword == null)
                {
                    securePassword = new SecureString();
                }
                return Login(specMap, securePassword);
            }
            finally
            {
                // Dispose of the password variable immediately.

                if (securePassword != null)
                {
                    securePassword.Dispose();
                }
            }            
        }

        public VcService Service
        {
            get
            {
                return _service;
            }
        }

        /// <summary>
        /// Needs the service from StartUp, and copies the locale collection into a plain array.
        /// </summary>
        public String[] GetLocaleList()
        {
            if (Service == null)
            {
                throw new InvalidOperationException("StartUp must be called first");
            }
            StringArray locales = Service.ServiceInstanceContent.SessionManager.GetMessageLocaleList();
            String[] ret = new String[locales.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = locales[i];
            }
            return ret;
        }

        public bool CanCancel
        {
            get
            {
                return _worker != null;
            }
        }

        public void CancelLogin()
        {
            if (_worker != null)
            {
                // Only requests cancellation; the outcome still comes through
                // Worker_RunWorkerCompleted.
                _worker.CancelAsync();
            }
        }

        /// <summary>
        /// Chooses whether failure callbacks include the exception; it is true by default.
        /// </summary>
        public bool SendLoginErrors
        {
            get
            {
                return _sendLoginErrors;
            }
            set
            {
                _sendLoginErrors = value;
            }
        }

        private ConnectionSpec GetConnectionSpec(Dictionary<string, string> specMap)
        {
            ConnectionSpec connSpec = ServiceManager.NewConnectionSpec();
            if (specMap.ContainsKey("uri"))
            {
                connSpec.Url = new Uri(specMap["uri"]);            
            }
            else
            {
                // The parameter name passed is "specMap.uri", not the name of a real parameter.
                throw new ArgumentNullException("specMap.uri");
            }
            return connSpec;
        }


        public LoginSpec GetLoginSpec(Dictionary<string, string> specMap, SecureString password)
        {
            // The check comes before any spec is built, so a missing username leaves nothing
            // half-made.
            if (!specMap.ContainsKey("username"))
            {
                throw new ArgumentNullException("specMap.username");
            }

            LoginSpec loginSpec = GetAnonymousLoginSpec(specMap);
            loginSpec.UserName = specMap["username"];
            ServiceManager.SetLoginSpecPassword(loginSpec, password);
            return loginSpec;
        }


        /// <summary>
        /// Builds a spec without a user name or password from the optional map keys. Only the exact
        /// value "yes" enables pass-through authentication. Without "locale", the spec takes the
        /// server form of the I18N culture, for example "en_US". A "sessionTicket" is applied only
        /// when the spec is a LoginSpecInternal and is otherwise ignored.
        /// </summary>
        public LoginSpec GetAnonymousLoginSpec(Dictionary<string, string> specMap)
        {
            LoginSpec loginSpec = ServiceManager.NewLoginSpec();
            if (specMap.ContainsKey("locale"))
            {
                loginSpec.Locale = specMap["locale"];
            }

            if (specMap.ContainsKey("uri"))
            {
                loginSpec.Url = new Uri(specMap["uri"]);
            }

            if (specMap.ContainsKey("usepassthroughauth"))
            {
                loginSpec.UsePassthroughAuth = (specMap["usepassthroughauth"] == "yes");
            }

            if (loginSpec.Locale == null)
            {
                loginSpec.Locale = I18N.GetServerLocale();
            }
               
            // Clone session.
            String sessionTicket = null;
            if (specMap.TryGetValue("sessionTicket", out sessionTicket))
            {
                LoginSpecInternal liSpecInternal = loginSpec as LoginSpecInternal;
                if (liSpecInternal != null)
                {
                    liSpecInternal.AuthenticationTicketSource = new VmomiSupport.Services.CloneAuthenticationTicketSource(sessionTicket);
                }
            }
            return loginSpec;
        }

        private void InitLog(Dictionary<string, string> specMap)
        {
            // Set up a log file
            string logPath = null;
            // Throws when the launcher gave no "logfile" entry; otherwise it starts logging at
            // QuickDetailedEnabled.
            if (!specMap.TryGetValue("logfile", out logPath))
            {
                throw new ApplicationException(
                    "The log file name has not been provided by the launcher.");
            }
            
            Log.Init(logPath, Log.QuickDetailedEnabled, true, false);

            return;
        }


        /// <summary>
        /// Fixed product and build values, plus the user and URL passed in, are written out by
        /// Trace.
        /// </summary>
        private void WriteLogHeader(string userName, string url)
        {
            LogHeader header = new LogHeader();
            header.BuildNumber = "1396308";
			header.CompilationOption = "release";
            header.VersionNumber = "5.5.0";
            header.ProductName = "vSphere Client";
            header.UserName = userName;
            header.Url = url;
            header.Trace();

        }

        /// <summary>
        /// Reads the static _commandLine and _logger, so it needs StartUp to have parsed the
        /// arguments first; otherwise it fails at VICommandLine.
        /// </summary>
        public static ClientSpec CreateClientSpec()
        {
            ClientSpec spec = ServiceManager.NewClientSpec();
            spec.InformalServerName = "VirtualCenter Server";
            spec.ProductName = "vSphere Client";
            spec.VersionNumber = "5.5.0";
            spec.CommandLineOptions = _commandLine.VICommandLine;
            
            spec.Log = _logger;
            spec.SoapServiceInfo = new SoapServiceInfo(null);
            return spec;
        }

        private void CreateLogger()
        {
            if (_logger == null)
            {
                _logger = new Logger("viclient");
            }
        }
        

        /// <summary>
        /// Every status except success, cancellation included, disposes the service first. Dialogs
        /// appear only for a connection failure or an invalid user. The finally block makes sure
        /// the handler is told the status even if a dialog throws, although statuses not listed in
        /// the switch produce no callback.
        /// </summary>
        void Worker_RunWorkerCompleted(LoginWorker worker, LoginCompletedEventArgs args)
        {
            LoginCompletionStatus status = args.CompletionStatus;
            Exception error = args.Error;
            try
            {

                if (status != LoginCompletionStatus.ConnectionSuccess)
                {
                    DisposeService();
                }
                if (status == LoginCompletionStatus.ConnectionFailure ||
                    status == LoginCompletionStatus.InvalidUserID)
                {
                    string prompt = Strings.VimClient_ErrorConnecting_Prompt;
                    string caption = Strings.VimClient_Error_Caption;
                    if (error is EmptyInventoryException)
                    {
                        string message = Strings.VimClient_Inventory_NoRootError;
                        Dialogs.ShowError(message, caption);
                    }
                    else if (error is Vmomi.Fault.InvalidLogin)
                    {
                        Log.Trace("Error occured during login", error);
                        Dialogs.ShowError(error.Message, caption);
                    }
                    else if (error is ConnectionError)
                    {
                        Log.Trace("Error occured during login", error);
                        // The prompt is formatted with the URI's host and the error message.
                        Dialogs.ShowError(String.Format(prompt, _uri.Host, error.Message), caption);
                    }
                    else
                    {
                        Dialogs.ShowException(error, caption);
                    }
                }
            }
            finally
            {
                switch (status)
                {
                    case LoginCompletionStatus.ConnectionSuccess:
                        _handler("Successful");
                        break;
                    case LoginCompletionStatus.ConnectionCancelled:
                        _handler("Cancelled");
                        break;
                    case LoginCompletionStatus.InvalidUserID:
                        // With SendLoginErrors false, the handler gets only the status string.
                        if (_sendLoginErrors)
                        {
                            _handler("InvalidLogin", error);
                        }
                        else
                        {
                            _handler("InvalidLogin");
                        }
                        break;
                    case LoginCompletionStatus.ConnectionFailure:
                        if (_sendLoginErrors)
                        {
                            _handler("Failed", error);
                        }
                        else
                        {
                            _handler("Failed");
                        }
                        break;
                }
            }

        }

        void Worker_ProgressChanged(LoginWorker worker, LoginProgressChangedEventArgs args)
        {
            // Progress text goes to the same handler under the "Status" tag.
            _handler("Status", args.ProgressText);
        }

        /// <summary>
        /// Exceptions from Dispose are swallowed, so the completion path always reaches its handler
        /// callback.
        /// </summary>
        private void DisposeService()
        {
            if (Service != null)
            {
                try
                {
                    Service.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            DisposeService();
            // Also ends the message loop of the calling thread.
            Application.ExitThread();
        }
    }
}
