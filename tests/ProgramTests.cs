/*
 * Runs the built program under mono as a separate process and checks its standard output and exit
 * code for the version flag, a login against a local Server, and the usage text.
 */
using System;
using System.Diagnostics;
using System.IO;
using ManagementServer;
using Xunit;

namespace EvteTo.Vim.Client.Tests
{
    public class ProgramTests
    {
        private static string Run(string args, out int exitCode)
        {
            // The built program itself, not the test runner's shadow copy of it.
            string program = new Uri(typeof(VimClient).Assembly.CodeBase).LocalPath;
            // The program path is quoted so that spaces in it do not split the arguments.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\" " + args);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Output is read to its end before WaitForExit, so a full pipe cannot block the
                // child process while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        [Fact]
        public void VersionAndLoginAgainstTheStandIn()
        {
            int exitCode;
            Assert.Contains("5.5.0, build 1396308", Run("-v", out exitCode));
            Assert.Equal(0, exitCode);

            // FreePort returns a port that was free a moment ago, and the Server listens there
            // with one user and password.
            int port = Launcher.FreePort();
            using (new Server(port, "admin", "secret", TextWriter.Null))
            {
                string output = Run("-l admin:secret@http://127.0.0.1:" + port, out exitCode);
                // Only the text from the "Status: Logging" line on is compared, so anything
                // printed before it is skipped.
                Assert.Equal("Status: Logging in as admin\nSuccessful\n", output.Substring(output.IndexOf("Status: Logging")));
                Assert.Equal(0, exitCode);
            }
        }

        [Fact]
        public void HelpOrALoginWithoutPasswordPrintsTheUsage()
        {
            int exitCode;
            Assert.StartsWith("usage: ", Run("--help", out exitCode));
            Assert.Equal(0, exitCode);
            // A login with no password also prints the usage, but exits with 1, where --help exits
            // with 0.
            Assert.StartsWith("usage: ", Run("-l admin@127.0.0.1", out exitCode));
            Assert.Equal(1, exitCode);
        }
    }
}
