using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built helper as scripts do, one process a run, against the recording-server
    /// stand-in started on a state file of the test's own, in a temporary user-data folder.
    /// </summary>
    public class HelperTests : IDisposable
    {
        /// <summary>
        /// The tests assert on these ids and statuses: 10 is pending, 11 is recording and 12 is
        /// completed, and the livetv entry on channel 1 also appears in system.status.
        /// </summary>
        const string State = "<server>\n<channel id=\"1\" name=\"News 24\"/>\n<channel id=\"2\" name=\"Film Four\"/>\n"
            + "<recording id=\"10\" name=\"Evening News\" status=\"pending\"/>\n<recording id=\"11\" name=\"Late Film\" status=\"recording\"/>\n"
            + "<recording id=\"12\" name=\"Quiz Hour\" status=\"completed\"/>\n<livetv channel=\"1\"/>\n</server>";
        /// <summary>
        /// Ends with a directory separator, so the file paths below are built by plain
        /// concatenation.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
        readonly int port = FreePort();
        Process standIn;

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        void StartStandIn(string state)
        {
            File.WriteAllText(folder + "server.xml", state);
            standIn = Start("RecordingServer", "-port:" + port, "-pin:1234", "-data:" + folder + "server.xml");
            // Tries up to 200 times, 50 ms apart (about 10 seconds), until a TCP connection
            // succeeds; if none does, the method returns anyway and the test fails at its first
            // request.
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    new TcpClient("localhost", port).Dispose();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
        }

        Process Start(string program, params string[] args)
        {
            // Both executables are looked up beside the test assembly.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program), args);
            start.RedirectStandardOutput = true;
            // Sets the user-data folder to the test folder, which is where Log finds
            // logs/scripthelper.log.
            start.Environment["NEXTPVR_DATADIR_USERDATA"] = folder;
            // The stand-in is killed at the end, so it gets no diagnostics files to leave in /tmp.
            start.Environment["DOTNET_EnableDiagnostics"] = "0";
            return Process.Start(start);
        }

        /// <summary>
        /// Runs the helper with the server argument first and returns what it printed.
        /// </summary>
        string Helper(params string[] args)
        {
            Process helper = Start("NScriptHelper", ["-server:localhost:" + port, .. args]);
            // Output is read to the end before waiting, so a full output pipe cannot keep the
            // process from exiting; the wait is capped at 60 seconds and asserted.
            string output = helper.StandardOutput.ReadToEnd();
            Assert.True(helper.WaitForExit(60000));
            return output;
        }

        string Log()
        {
            return File.ReadAllText(folder + "logs/scripthelper.log");
        }

        public void Dispose()
        {
            if (standIn != null)
            {
                standIn.Kill();
                standIn.WaitForExit();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SignInIsReusedByLaterCommands()
        {
            StartStandIn(State);
            string output = Helper("-pin:1234", "-pending", "-service:channel.list");
            Assert.Contains("name=\"Evening News\"", output);
            Assert.Contains("name=\"Film Four\"", output);
            standIn.Kill();
            string requests = standIn.StandardOutput.ReadToEnd();
            // One initiate and one login across both commands shows that the second command reused
            // the first sign-in.
            Assert.Single(Regex.Matches(requests, "session.initiate"));
            Assert.Single(Regex.Matches(requests, "session.login"));
        }

        [Fact]
        public void WrongOrLatePinLogsAndChangesNothing()
        {
            StartStandIn(State);
            Helper("-pin:9999", "-removehistory");
            Assert.Contains("Unable to login", Log());
            // A pin given after the command also fails to log in; each start rotates the log, so
            // this Log call reads only the second run.
            Helper("-removehistory", "-pin:1234");
            Assert.Contains("Unable to login", Log());
            // Quiz Hour is the completed recording, so it is still listed only if neither run
            // removed history.
            Assert.Contains("name=\"Quiz Hour\"", Helper("-pin:1234", "-service:recording.list"));
        }

        [Fact]
        public void UnreachableServerIsLogged()
        {
            // Nothing listens on the chosen port, so the request fails before any login.
            Helper("-pin:1234", "-status");
            Assert.Contains("Unable to login session: System.Net.WebException", Log());
        }

        [Fact]
        public void UpdateEpgLogsEachStatusUntilDone()
        {
            StartStandIn(State);
            Helper("-pin:1234", "-updateepg");
            Assert.Matches("News 24(.|\n)*Film Four(.|\n)*EPG update complete", Log());
        }

        [Fact]
        public void StatusGoesToConsoleAndLog()
        {
            StartStandIn(State);
            // Only recording 11 has status recording, so it is the one Recording element; the
            // LiveTV element shows that the same answer was also written to the log.
            Assert.Contains("<Recording id=\"11\" name=\"Late Film\" />", Helper("-pin:1234", "-status"));
            Assert.Contains("<LiveTV channel=\"1\" />", Log());
        }

        [Fact]
        public void IsInUseFollowsRecordings()
        {
            // Without the livetv entry, only recording 11 keeps the server busy; after -cancel:11
            // deletes it, the last two printed lines must be RECORDING and then NOT RECORDING.
            StartStandIn(State.Replace("<livetv channel=\"1\"/>", ""));
            Assert.Matches("\nRECORDING\nNOT RECORDING\n$", Helper("-pin:1234", "-isinuse", "-cancel:11", "-isrecording"));
        }

        [Fact]
        public void PendingIsPrintedOnce()
        {
            StartStandIn(State);
            string output = Helper("-pin:1234", "-pending");
            // Exactly one ok response means the pending list was printed once; the pending filter
            // matches recording 10 and not 11.
            Assert.Single(Regex.Matches(output, "<rsp stat=\"ok\">"));
            Assert.Contains("id=\"10\"", output);
            Assert.DoesNotContain("id=\"11\"", output);
        }

        [Fact]
        public void ServiceCallsArePrintedOnce()
        {
            StartStandIn(State);
            // Both the bare method name and the method= form are accepted, and -updaterecurring
            // adds a third ok response.
            string output = Helper("-pin:1234", "-service:channel.list", "-updaterecurring", "-service:method=system.status");
            Assert.Equal(3, Regex.Matches(output, "<rsp stat=\"ok\">").Count);
            Assert.Contains("<channels><channel id=\"1\"", output);
            Assert.Contains("<Recording id=\"11\"", output);
        }

        [Fact]
        public void CancelDeletesTheRecording()
        {
            StartStandIn(State);
            string output = Helper("-pin:1234", "-cancel:10", "-service:recording.list");
            Assert.DoesNotContain("id=\"10\"", output);
            Assert.Contains("id=\"11\"", output);
        }

        [Fact]
        public void RenameKeepsSpacesAndAmpersands()
        {
            StartStandIn(State);
            string output = Helper("-pin:1234", "-rename", "Evening News", "News & Weather", "-service:recording.list");
            Assert.Contains("<recording id=\"10\" name=\"News &amp; Weather\"", output);
        }

        [Fact]
        public void RemoveHistoryRemovesCompletedRecordings()
        {
            StartStandIn(State);
            // Only the completed recording 12 is removed; pending 10 stays.
            string output = Helper("-pin:1234", "-removehistory", "-service:recording.list");
            Assert.DoesNotContain("id=\"12\"", output);
            Assert.Contains("id=\"10\"", output);
        }

        [Fact]
        public void EachStartRotatesTheLog()
        {
            StartStandIn(State);
            // Each of the four starts rotates the log, so by the fourth there are three older
            // copies, the oldest named .3.
            for (int i = 0; i < 4; i++)
            {
                Helper("-pin:1234", "-service:channel.list");
            }
            Assert.True(File.Exists(folder + "logs/scripthelper.log.3"));
            string[] lines = File.ReadAllLines(folder + "logs/scripthelper.log");
            // The current log starts with the startup marker, then the response line: a
            // millisecond timestamp, a tab, [DEBUG] and a bracketed number, a tab, and then the
            // message.
            Assert.Equal("[...startup]", lines[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\t\[DEBUG\]\[\d+\]\t<rsp stat=""ok""><channels>", lines[1]);
        }
    }
}
