/*
 * Starts what the tests drive: the service stand-in on the port that the program's setting names,
 * and the helper, either as its own process, the way its client starts it, or as a
 * ServerApplicationContext run on one UI thread that all tests share, since Mono's Windows Forms
 * posts UI work to the thread that first used it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Grpc.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.UDC.Engagement.Tests
{
    internal sealed class Helper : IDisposable
    {
        public const int StubPort = 47811;
        /// <summary>
        /// Work for the one shared UI thread; the thread runs items one at a time, so a queued
        /// context's Application.Run must return before the next queued context can start.
        /// </summary>
        private static readonly BlockingCollection<Action> UIWork = new BlockingCollection<Action>();
        /// <summary>
        /// Lines of the stub's standard output, appended on the process's output event thread and
        /// read by tests, so both sides lock the list.
        /// </summary>
        private readonly List<string> stubLines = new List<string>();
        /// <summary>
        /// Set when this helper's Application.Run returns; Dispose waits on it.
        /// </summary>
        private readonly ManualResetEventSlim contextEnded = new ManualResetEventSlim();
        private Process stub;

        static Helper()
        {
            // A background thread, so a context that never ends does not keep the test process
            // alive; it is set to STA because Windows Forms needs a single-threaded apartment.
            var thread = new Thread(() =>
            {
                foreach (var work in UIWork.GetConsumingEnumerable())
                {
                    work();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// A new id per helper gives each helper its own port file, so Connect does not read a port
        /// written for another helper.
        /// </summary>
        public string KeyFileId { get; } = Guid.NewGuid().ToString("N");

        public string PortFile => Path.Combine(Path.GetTempPath(), KeyFileId + ".txt");

        public Process Program { get; private set; }

        public ServerApplicationContext Context { get; private set; }

        public EngagementService.EngagementServiceClient Client { get; private set; }

        public static Process Mono(string file, string arguments, DataReceivedEventHandler output = null)
        {
            // Runs an assembly from the test output folder under mono, with standard output
            // redirected so it arrives line by line through OutputDataReceived.
            var process = new Process { StartInfo = new ProcessStartInfo("mono", $"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)} {arguments}") { UseShellExecute = false, RedirectStandardOutput = true } };
            // When no handler is given, the lines are still read and dropped.
            process.OutputDataReceived += output ?? ((sender, e) => { });
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Checks the condition before each 100 ms sleep, so a condition already true returns at
        /// once; a false one fails the test once the timeout, ten seconds by default, has passed.
        /// </summary>
        public static void Until(Func<bool> condition, int timeout = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeout, "Timed out.");
                Thread.Sleep(100);
            }
        }

        public Helper StartStub()
        {
            // e.Data is null once the stream ends and is kept as an empty line; waiting for the
            // "listening" line, which the stub prints after starting its listener, lets later
            // requests find it accepting.
            stub = Mono("EngagementServiceStub.exe", StubPort.ToString(), (sender, e) => { lock (stubLines) { stubLines.Add(e.Data ?? string.Empty); } });
            WaitForStub("listening");
            return this;
        }

        public Helper StartProgram()
        {
            Program = Mono("Engagement.exe", KeyFileId);
            return Connect();
        }

        /// <summary>
        /// Tests pass a shorter heartbeat interval to see heartbeats, or their absence, within
        /// their own timeouts.
        /// </summary>
        public Helper StartContext(int heartbeatInterval = ServerApplicationContext.GainsightHeartbeatInterval)
        {
            UIWork.Add(() =>
            {
                // Built inside the queued work, so the context and its forms belong to the shared
                // UI thread.
                Context = new ServerApplicationContext(KeyFileId, ServerApplicationContext.CheckShutdownInterval, heartbeatInterval);
                Application.Run(Context);
                // Reached only once Application.Run returns, that is, when the context has ended.
                contextEnded.Set();
            });
            // Connect runs on the test thread and polls for the port file, since the context is
            // built later on the UI thread.
            return Connect();
        }

        public ServiceResponse CreateSession(string productKey = "key")
        {
            // These are the values that SessionTests looks for in the session line the stub
            // prints.
            var metadata = new SessionMetadata { UdcVersion = "1.0", UdcBuild = "7", CeipSessionId = "ceip", ProcessBitness = "64", ProductName = "Foo", ProductVersion = "2.1", ProductLocale = "en" };
            return Client.CreateSession(new CreateSessionRequest { ProductKey = productKey, UserId = "user", InternalStatus = "internal", Metadata = metadata });
        }

        public ServiceResponse LogUsageData(string name)
        {
            return Client.LogUsageData(new LogUsageDataRequest { Name = name, Value = "1" });
        }

        public void Publish(string trigger, int width, int height)
        {
            using (var client = new WebClient())
            {
                // Posts straight to the stub, which numbers engagements 1, 2 and so on in publish
                // order; the trigger is the usage value name that makes the stub deliver it.
                client.UploadString($"http://127.0.0.1:{StubPort}/engagements", $"{{\"text\":\"Try it\",\"width\":{width},\"height\":{height},\"trigger\":\"{trigger}\"}}");
            }
        }

        public bool HasActiveEngagement()
        {
            return Client.HasActiveEngagement(new ServiceRequest()).HasActiveEngagement;
        }

        public string WaitForStub(string text)
        {
            string line = null;
            // Returns the earliest line holding the text, so a text printed more than once always
            // matches its first occurrence.
            Until(() => (line = StubLines().FirstOrDefault(l => l.Contains(text))) != null);
            return line;
        }

        public string[] StubLines()
        {
            lock (stubLines)
            {
                return stubLines.ToArray();
            }
        }

        public void Dispose()
        {
            // A context still running is given an Initialize with this test process's id, then
            // Shutdown, and waited on for up to ten seconds so the next queued context can start
            // on the shared thread.
            if (Context != null && !contextEnded.IsSet)
            {
                Client.Initialize(new InitializeRequest { ProcessId = Process.GetCurrentProcess().Id });
                Client.Shutdown(new ServiceRequest());
                contextEnded.Wait(10000);
            }

            // Either process may be null when this helper did not start it, or may already have
            // exited.
            foreach (var process in new[] { Program, stub }.Where(p => p != null && !p.HasExited))
            {
                process.Kill();
            }
        }

        private Helper Connect()
        {
            var port = 0;
            // Polls until the file exists and holds a whole number; until then TryParse fails and
            // the wait goes on.
            Until(() => File.Exists(PortFile) && int.TryParse(File.ReadAllText(PortFile), out port));
            // An unencrypted channel to the helper's port on the loopback address.
            Client = new EngagementService.EngagementServiceClient(new Channel("127.0.0.1", port, ChannelCredentials.Insecure));
            return this;
        }
    }
}
