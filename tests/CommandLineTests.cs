/*
 * Checks how CommandLine.ParseCommandLine turns argument arrays into properties, and how
 * ServerInfo splits a server string into protocol, host and port. Each test builds a fresh
 * CommandLine through Parse, so parsed values do not carry from one test to the next. The -m flag
 * is the exception: it sets the static Diagnostics.SuppressAssert, so the help test clears that
 * first.
 */
using EvteTo.Vim.Client.Startup;
using VirtualInfrastructure.Utils;
using Xunit;

namespace EvteTo.Vim.Client.Tests
{
    public class CommandLineTests
    {
        private static CommandLine Parse(params string[] args)
        {
            CommandLine commandLine = new CommandLine();
            commandLine.ParseCommandLine(args);
            return commandLine;
        }

        [Fact]
        public void LoginLocaleTimeoutsAndFlagsAreRead()
        {
            // The "-l user:password@server" form yields all three parts and sets ConnectAndLogin.
            // The test expects -o to set DumpLogOnExit and --reportversion to set ReportVersion.
            // TraceFlags stays at Log.Enabled because no -log is given.
            CommandLine c = Parse("-l", "admin:secret@http://host:8443", "-locale", "de_DE", "-sync-timeout", "30",
                                  "-async-timeout", "5", "-o", "--reportversion");
            Assert.Equal(new object[] { "admin", "secret", "http://host:8443", true, "de_DE", 30, 5, true, true, false, Log.Enabled },
                         new object[] { c.UserName, c.Password, c.ServerName, c.ConnectAndLogin, c.Locale, c.SyncTimeout,
                                        c.AsyncTimeout, c.DumpLogOnExit, c.ReportVersion, c.ReportUsage, c.TraceFlags });
        }

        [Fact]
        public void LoginWithoutPasswordOrAtDoesNotConnect()
        {
            // Without a colon there is no password, so Password stays null and ConnectAndLogin
            // stays false, though the user and server are still split at the @.
            CommandLine c = Parse("-l", "admin@host");
            Assert.Equal(new object[] { "admin", null, "host", false }, new object[] { c.UserName, c.Password, c.ServerName, c.ConnectAndLogin });
            // With no @, both the user name and the server are expected to be empty, so a bare
            // name is not taken as a user.
            c = Parse("-l", "admin");
            Assert.Equal(new object[] { "", "", false }, new object[] { c.UserName, c.ServerName, c.ConnectAndLogin });
            // An empty password after the colon still counts as a password, so ConnectAndLogin
            // turns true.
            Assert.True(Parse("-l", "admin:@host").ConnectAndLogin);
        }

        [Fact]
        public void LogReplacesOrAddsToTheDefaultSet()
        {
            // Letters without a leading plus replace the default set: "ew" yields only the error
            // and warning flags.
            Assert.Equal(Log.ErrorEnabled | Log.WarningEnabled, Parse("-log", "ew").TraceFlags);
            // A leading plus adds to Log.Enabled instead. Here s and p add the quick-server and
            // profiling flags, and Profiling then reads true.
            CommandLine c = Parse("-log", "+sp");
            Assert.Equal(Log.Enabled | Log.QuickServerEnabled | Log.Profiling, c.TraceFlags);
            Assert.True(c.Profiling);
            // An empty value keeps the default Log.Enabled.
            Assert.Equal(Log.Enabled, Parse("-log", "").TraceFlags);
        }

        [Fact]
        public void TimeoutsThatAreNotPositiveIntegersAreIgnored()
        {
            // Zero and a non-number both leave the timeouts null instead of setting them.
            CommandLine c = Parse("-sync-timeout", "0", "-async-timeout", "soon");
            Assert.Null(c.SyncTimeout);
            Assert.Null(c.AsyncTimeout);
        }

        [Fact]
        public void HelpAndNoMessagesAreRead()
        {
            Assert.True(Parse("-?").ReportUsage);
            Assert.True(Parse("--help").ReportUsage);
            // SuppressAssert is static and may already be set, so it is cleared first to show that
            // -m is what sets it.
            Diagnostics.SuppressAssert = false;
            Parse("-m");
            Assert.True(Diagnostics.SuppressAssert);
        }

        [Fact]
        public void ServerInfoReadsEachForm()
        {
            ServerInfo host = new ServerInfo("host");
            ServerInfo url = new ServerInfo("https://host:8443/sdk/webService");
            ServerInfo port = new ServerInfo("host:902");
            // A port beyond the int range leaves Port null while the host is kept.
            ServerInfo tooLarge = new ServerInfo("host:99999999999");
            Assert.Equal(new object[] { null, "host", null, "https", "host", 8443, null, "host", 902, "host", null },
                         new object[] { host.Protocol, host.Host, host.Port, url.Protocol, url.Host, url.Port,
                                        port.Protocol, port.Host, port.Port, tooLarge.Host, tooLarge.Port });
        }
    }
}
