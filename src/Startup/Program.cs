using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using VirtualInfrastructure.Utils;

namespace EvteTo.Vim.Client.Startup
{
    /// <summary>
    /// The program's start: -v prints the version, -? -h or --help the usage, and -l
    /// user:password@server logs in and prints each event the login reports.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            CommandLine commandLine = new CommandLine();
            commandLine.ParseCommandLine(args);
            if (commandLine.ReportVersion)
            {
                commandLine.PrintVersion();
                return 0;
            }
            if (commandLine.ReportUsage || !commandLine.ConnectAndLogin)
            {
                commandLine.PrintUsage();
                return commandLine.ReportUsage ? 0 : 1;
            }

            Log.Init(Path.Combine(Path.GetTempPath(), "viclient.log"), commandLine.TraceFlags, true, false);
            Dictionary<string, string> specMap = GetSpecMap(commandLine);
            int exitCode = 1;
            VimClient client = VimClient.CreateInstance();
            client.StartUp(specMap, args, (status, details) =>
            {
                if (details.Length == 0)
                {
                    Console.WriteLine(status);
                }
                else
                {
                    Exception error = details[0] as Exception;
                    Console.WriteLine(status + ": " + (error != null ? error.Message : details[0]));
                }
                if (status != "Status")
                {
                    exitCode = status == "Successful" ? 0 : 1;
                    client.Dispose();
                }
            });

            // The login's events come back to this thread through its message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            if (client.Login(specMap) != 0)
            {
                return 1;
            }
            Application.Run();
            return exitCode;
        }

        /// <summary>
        /// The map that VimClient reads: "uri" (https when the server names no protocol, and the
        /// path /sdk), "username", "password", and "locale" when -locale is given.
        /// </summary>
        private static Dictionary<string, string> GetSpecMap(CommandLine commandLine)
        {
            ServerInfo server = new ServerInfo(commandLine.ServerName);
            UriBuilder uri = new UriBuilder(server.Protocol ?? "https", server.Host, server.Port ?? -1, "/sdk");
            Dictionary<string, string> specMap = new Dictionary<string, string>();
            specMap["uri"] = uri.Uri.ToString();
            specMap["username"] = commandLine.UserName;
            specMap["password"] = commandLine.Password;
            if (commandLine.Locale != null)
            {
                specMap["locale"] = commandLine.Locale;
            }
            return specMap;
        }
    }
}
