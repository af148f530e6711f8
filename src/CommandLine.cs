/*
 * Turns the program's arguments into read-only settings. ParseCommandLine takes the process name
 * from the environment and wraps the given arguments in the utility parser. ProcessArgs then reads
 * each option once and stores the results in private fields, which getter-only properties expose.
 * A login value of the form user[:password]@host is split by a regular expression, the -log
 * letters become trace flags, and a timeout is kept only when it is a positive integer. Two
 * options set a process-wide assert flag instead of a field. Until ParseCommandLine runs, the
 * properties return their defaults and PrintUsage has no process name.
 */
using System;
using System.Text.RegularExpressions;

using VirtualInfrastructure.Utils;

namespace EvteTo.Vim.Client
{
    public class CommandLine
    {
        /// <summary>
        /// Taken from Environment.GetCommandLineArgs rather than from the arguments parameter;
        /// PrintUsage is its only reader.
        /// </summary>
        private string mProcessName;

        private bool mVersionZero;

        private string mUserName;

        /// <summary>
        /// Stays null unless the login value contains a colon after the user part.
        /// </summary>
        private string mPassword;

        private string mServerName;

        private string mLocale;

        private bool mConnectAndLogin;

        private bool mProfiling;

        private bool mDumpLogOnExit;

        private bool mReportVersion;

        /// <summary>
        /// Null until ParseCommandLine runs; VimClient passes it on through VICommandLine into the
        /// client spec.
        /// </summary>
        private VirtualInfrastructure.Utils.CommandLine mCommandLine;

        private bool mReportUsage;

        /// <summary>
        /// Starts at Log.Enabled; a -log value either replaces this default or adds to it,
        /// depending on its first character.
        /// </summary>
        private Log.TraceType mTraceType = Log.Enabled;
        /// <summary>
        /// Null means the option was absent, was not a number, or was not above zero.
        /// </summary>
        private int? mSyncTimeout;
        private int? mAsyncTimeout;

        public CommandLine()
        {
        }

        public VirtualInfrastructure.Utils.CommandLine VICommandLine
        {
            get
            {
                return mCommandLine;
            }
        }
        public bool VersionZero
        {
            get
            {
                return mVersionZero;
            }
        }

        public string UserName
        {
            get
            {
                return mUserName;
            }
        }

        public string Password
        {
            get
            {
                return mPassword;
            }
        }

        public string ServerName
        {
            get
            {
                return mServerName;
            }
        }

        public string Locale
        {
            get
            {
                return mLocale;
            }
        }

        public bool ConnectAndLogin
        {
            get
            {
                return mConnectAndLogin;
            }
        }

        public bool Profiling
        {
            get
            {
                return mProfiling;
            }
        }

        public bool DumpLogOnExit
        {
            get
            {
                return mDumpLogOnExit;
            }
        }

        public bool ReportVersion
        {
            get
            {
                return mReportVersion;
            }
        }

        public bool ReportUsage
        {
            get
            {
                return mReportUsage;
            }
        }

        public Log.TraceType TraceFlags
        {
            get
            {
                return mTraceType;
            }
        }

        public int? SyncTimeout
        {
            get
            {
                return mSyncTimeout;
            }
        }

        public int? AsyncTimeout
        {
            get
            {
                return mAsyncTimeout;
            }
        }

        /// <summary>
        /// Options are read from the arguments parameter, but the process name always comes from
        /// the real process command line, so the two sources can differ.
        /// </summary>
        public void ParseCommandLine(string[] arguments)
        {
            string[] commandLineArgs = Environment.GetCommandLineArgs();

            mProcessName = commandLineArgs[0];
            mCommandLine = new VirtualInfrastructure.Utils.CommandLine(arguments);
            ProcessArgs();

        }

        private void ProcessArgs()
        {
            // parse all the arguments
            mReportVersion = mCommandLine.IsSpecified("v", "reportversion");

            // user - server
            string connectionSpec = mCommandLine.GetFirstValue("l", "login");
            // Without a -l or --login value, UserName, Password and ServerName all stay null.
            if (connectionSpec != null)
            {
                // The pattern is not anchored, and the password part cannot hold '@', so the host
                // takes everything after the first '@' that follows it. For example,
                // "admin:pw@host1" gives user "admin", password "pw" and host "host1";
                // "admin@host1" gives no password. A value without '@' does not match, so user and
                // host become empty strings.
                Match match = _connSpecRegEx.Match(connectionSpec);

                mUserName = match.Groups["user"].Value;

                if (match.Groups["pass"].Success)
                {
                    mPassword = match.Groups["pass"].Value;
                    mConnectAndLogin = true;
                }
                mServerName = match.Groups["host"].Value;
            }

            // Locale stays null when the option is not given.
            string locale = mCommandLine.GetFirstValue("locale");
            if (locale != null)
            {
                mLocale = locale;
            }

            string debugOptions = mCommandLine.GetFirstValue("log");

            if (debugOptions != null)
            {
                //if first argument isn't + then turn off all other debugging
                if (debugOptions.Length != 0 && debugOptions[0] != '+')
                {
                    mTraceType = 0;
                }
                foreach(char c in debugOptions)
                {
                    switch (c)
                    {
                        case 'c': mTraceType |= Log.CriticalEnabled; break;
                        case 'd': mTraceType |= Log.QuickDetailedEnabled; break;
                        case 'e': mTraceType |= Log.ErrorEnabled; break;
                        // 'p' also sets Profiling, which VimClient passes to StartLogin.
                        case 'p': mTraceType |= Log.Profiling; mProfiling = true; break;
                        case 'q': mTraceType |= Log.QuickEnabled; break;
                        case 's': mTraceType |= Log.QuickServerEnabled; break;
                        case 'n': mTraceType |= Log.QuickBasicEnabled; break;
                        case 'w': mTraceType |= Log.WarningEnabled; break;
                        case 'i': mTraceType |= Log.XmlDumpEnabled; break;
                        case 'h': mTraceType |= Log.VerboseEnabled; break;
                    }
                }
            }

            // Sets a static flag on Diagnostics, which affects the whole process; this object
            // keeps no record of it.
            bool suppressAssert = mCommandLine.IsSpecified("a", "suppressassert");

            if (suppressAssert)
            {
                VirtualInfrastructure.Utils.Diagnostics.SuppressAssert = true;
            }

            bool reportOnExit = mCommandLine.IsSpecified("o");

            if (reportOnExit)
            {
                mDumpLogOnExit = true;
            }

            // Sets the same process-wide flag as -a.
            bool noMessages = mCommandLine.IsSpecified("m", "nomessages");
            if (noMessages)
            {
                VirtualInfrastructure.Utils.Diagnostics.SuppressAssert = true;
            }

            mReportUsage = mCommandLine.IsSpecified("?", "h", "help");

            int size;

            // TryParse gives 0 for a null or non-numeric value, so only positive integers are
            // stored. For example, "30" gives 30, while "0", "-5" or an absent option leave the
            // timeout null.
            int.TryParse(mCommandLine.GetFirstValue("sync-timeout"), out size);
            if (size > 0)
            {
                mSyncTimeout = size;
            }
            
            // Reusing size is harmless, because TryParse always writes its out parameter, so the
            // sync value cannot carry over.
            int.TryParse(mCommandLine.GetFirstValue("async-timeout"), out size);
            if (size > 0)
            {
                mAsyncTimeout = size;
            }
        }

        /// <summary>
        /// Compiled once and shared by all instances; the named groups user, pass and host are the
        /// ones ProcessArgs reads.
        /// </summary>
        static readonly Regex _connSpecRegEx = new Regex
                     (@"(?<user>[^:@]+)(:(?<pass>[^@]*))?@(?<host>.+)",
                  RegexOptions.Compiled);

        /// <summary>
        /// Writes a fixed string and does not depend on any parsed option.
        /// </summary>
        public void PrintVersion()
        {
            Console.WriteLine("vSphere Client 5.5.0, build 1396308");

        }

        /// <summary>
        /// Before ParseCommandLine, mProcessName is null, and concatenating it gives an empty name
        /// in the usage line.
        /// </summary>
        public void PrintUsage()
        {
            string output = "usage: " + mProcessName + " [-v | --reportversion]";

            output += " [-log <type>]";

            Console.WriteLine(output);
            Console.WriteLine("   -v or --reportversion sends a string to stdout and exits");
            Console.WriteLine("   -log <type> defines the type of info to log; type can be any combination of the letters ewcqsd, representing errors, warnings, critical info, quick info, server messages and detailed info respectively; it can be preceded by a + to add to the default setting ewcq");
            Console.WriteLine("      Note: You must redirect stdout to get results - ask a Windows guru why.");
            Console.WriteLine("   -u or --user <username> ");
            Console.WriteLine("   -s or --server <servername> ");
            Console.WriteLine("   -p or --password <password> ");
            Console.WriteLine("   -locale <locale> ");
            Console.WriteLine("   -i or --ignorecert yes will ignore certificate problems in SSL");
            Console.WriteLine("   -h or --help displays this help document.");
            Console.WriteLine("   -sync-timeout <value> overrides timeout value for sync calls;");
            Console.WriteLine("   -async-timeout <value> overrides timeout value for async calls. Timeouts are set in seconds and must be positive integers. Sanify of the values is your responsibility.");
        }
    }
}
