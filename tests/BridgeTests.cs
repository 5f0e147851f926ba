using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Stubs;
using Xunit;

namespace BoschIndego2fhem.Tests
{
    /// <summary>
    /// The built program started as a process, with a BoschIndego2fhem.dll.config beside it that
    /// points at the stand-ins in this process. One class, so the config is written by one test at a time.
    /// </summary>
    public class BridgeTests
    {
        [Fact]
        public void ReadingsOfTheMowerReachFhem()
        {
            using (Bridge bridge = new Bridge("secret"))
            {
                WaitFor(() => bridge.Fhem.Lines.Contains("set Indego Docked")
                    && bridge.Fhem.Lines.Contains("setreading Indego SerialNumber " + CloudStub.SerialNumber)
                    && bridge.Fhem.Lines.Contains("setreading Indego RuntimeTotalOperate " + string.Format("{0:0.00} h", 2.5)));
            }
        }

        [Fact]
        public void WrongPasswordWaitsAndSendsNothingToFhem()
        {
            using (Bridge bridge = new Bridge("wrong"))
            {
                WaitFor(() => bridge.Output.Contains("Error getting State, we will wait for 5 minutes ..."));
                Assert.Empty(bridge.Fhem.Lines);
            }
        }

        /// <summary>
        /// Each Send opens its own connection, so two commands can never arrive in one read of
        /// TcpServer.ServeClient.
        /// </summary>
        [Fact]
        public void CommandsFromFhemMoveTheMower()
        {
            using (Bridge bridge = new Bridge("secret"))
            {
                // Waiting for the first reading makes sure the bridge's first pass has finished
                // before any command is sent.
                WaitFor(() => bridge.Fhem.Lines.Contains("set Indego Docked"));

                bridge.Send("SETFOO");
                WaitFor(() => bridge.Output.Contains("Unbekannter Befehl SETFOO!"));
                Assert.Equal(258, bridge.Cloud.State);

                bridge.Send("SETMOW");
                WaitFor(() => bridge.Cloud.State == 513);
                bridge.Send("SETRETURN");
                WaitFor(() => bridge.Cloud.State == 769);
            }
        }

        [Fact]
        public void ExpiredContextKeepsTheLastReadings()
        {
            using (Bridge bridge = new Bridge("secret"))
            {
                WaitFor(() => bridge.Fhem.Lines.Contains("set Indego Docked"));
                // Clearing the ids makes the next state GET answer 401. Clearing Lines then leaves
                // only lines that arrive after this point.
                bridge.Cloud.ExpireContexts();
                bridge.Fhem.Lines.Clear();

                // The next pass comes 30 s after the first one, its state read is refused and it
                // sends the last readings.
                WaitFor(() => bridge.Fhem.Lines.Any(l => l.StartsWith("setreading Indego RuntimeSessionCharge")), 45);
                Assert.Contains("set Indego Docked", bridge.Fhem.Lines);
                Assert.Contains("setreading Indego DeviceStatus 258", bridge.Fhem.Lines);
            }
        }

        /// <summary>
        /// The condition is tested before the time limit, so a condition that becomes true just at
        /// the limit still passes. Otherwise the check repeats every 100 ms until seconds have
        /// passed, and then the failing Assert.True ends the test.
        /// </summary>
        static private void WaitFor(Func<bool> condition, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
                System.Threading.Thread.Sleep(100);
            }
        }

        static private int FreePort()
        {
            // Binding to port 0 lets the operating system pick a free port, which is read back and
            // released at once.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private class Bridge : IDisposable
        {
            public readonly CloudStub Cloud;
            /// <summary>
            /// Port 0 is resolved to a real port only when the listener starts, so Fhem.Port is
            /// read after Start.
            /// </summary>
            public readonly FhemStub Fhem = new FhemStub(0);
            private readonly int m_commandPort = FreePort();
            private readonly Process m_process;
            private readonly StringBuilder m_output = new StringBuilder();

            public Bridge(string password)
            {
                int cloudPort = FreePort();
                Cloud = new CloudStub("indego", "secret", cloudPort);
                Cloud.Start();
                Fhem.Start();

                Dictionary<string, string> values = new Dictionary<string, string>
                {
                    { "IndegoApiUrl", string.Format("http://127.0.0.1:{0}/api/v1/", cloudPort) },
                    { "IndegoUser", "indego" },
                    { "IndegoPassword", password },
                    { "fhemIPPort", Fhem.Port.ToString() },
                    { "CommandPort", m_commandPort.ToString() }
                };
                string path = Path.Combine(AppContext.BaseDirectory, "BoschIndego2fhem.dll.config");
                XDocument config = XDocument.Load(path);
                // Only settings whose name is a key of values are rewritten, and each keeps its
                // value child element. Any other setting keeps what the file already holds.
                foreach (XElement setting in config.Descendants("setting").Where(s => values.ContainsKey((string)s.Attribute("name"))))
                    setting.Element("value").Value = values[(string)setting.Attribute("name")];
                config.Save(path);

                ProcessStartInfo start = new ProcessStartInfo("dotnet", "BoschIndego2fhem.dll");
                // The dll and the config written above are both looked up in the test output
                // directory.
                start.WorkingDirectory = AppContext.BaseDirectory;
                start.RedirectStandardOutput = true;
                m_process = Process.Start(start);
                // The handler runs on another thread while Output is read, so both lock m_output.
                // The handler is attached before BeginOutputReadLine.
                m_process.OutputDataReceived += (sender, e) => { lock (m_output) m_output.AppendLine(e.Data); };
                m_process.BeginOutputReadLine();
            }

            public string Output
            {
                get
                {
                    lock (m_output)
                        return m_output.ToString();
                }
            }

            public void Send(string command)
            {
                using (TcpClient client = new TcpClient("127.0.0.1", m_commandPort))
                    client.GetStream().Write(Encoding.ASCII.GetBytes(command));
            }

            public void Dispose()
            {
                // Kill(true) also ends child processes. WaitForExit makes sure the process is gone
                // before another test rewrites the config.
                m_process.Kill(true);
                m_process.WaitForExit();
            }
        }
    }
}
