/*
 * The helper started as its own process, the way its client starts it: the port file, the client
 * watch that Initialize starts, and Shutdown.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NationalInstruments.UDC.Engagement.Tests
{
    /// <summary>
    /// Each test starts Engagement.exe as its own process through Helper.StartProgram, which waits
    /// for its port file before returning.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void StartWritesThePortFileAndABlankKeyFileIdEnds()
        {
            using (var helper = new Helper().StartProgram())
            {
                // While the program runs, its port file holds a positive port number.
                Assert.True(int.Parse(File.ReadAllText(helper.PortFile)) > 0);
                Assert.False(helper.Program.HasExited);
            }

            var output = string.Empty;
            // The space is quoted so the program receives one blank argument as its keyFileId;
            // each output line is appended to output.
            var blank = Helper.Mono("Engagement.exe", "\" \"", (sender, e) => output += e.Data);
            Assert.True(blank.WaitForExit(10000));
            // The call without a timeout also waits until redirected output has been fully read,
            // so output is complete before the check below.
            blank.WaitForExit();
            Assert.Contains("keyFileId is not specified", output);
        }

        [Fact]
        public void InitializeWatchesTheClientAndTheHelperEndsWhenTheClientExits()
        {
            using (var helper = new Helper().StartProgram())
            {
                // A process id of 0 is refused with a message instead of being watched.
                var refused = helper.Client.Initialize(new InitializeRequest { ProcessId = 0 });
                Assert.False(refused.Success);
                Assert.Equal("Client process ID is not specified.", refused.Message);

                // A sleep of 60 seconds gives a client process that outlives the four-second
                // check, showing the helper stays up while its client runs.
                var client = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
                Assert.True(helper.Client.Initialize(new InitializeRequest { ProcessId = client.Id }).Success);
                Assert.False(helper.Program.WaitForExit(4000));

                client.Kill();
                client.WaitForExit();
                // Once the watched client is gone the helper is expected to exit within ten
                // seconds and remove its port file.
                Assert.True(helper.Program.WaitForExit(10000));
                Assert.False(File.Exists(helper.PortFile));
            }
        }

        [Fact]
        public void ShutdownStopsTheServerAndEndsTheProgram()
        {
            using (var helper = new Helper().StartProgram())
            {
                // The test process itself is the watched client and keeps running, so here only
                // Shutdown can end the program.
                helper.Client.Initialize(new InitializeRequest { ProcessId = Process.GetCurrentProcess().Id });
                Assert.True(helper.Client.Shutdown(new ServiceRequest()).Success);
                Assert.True(helper.Program.WaitForExit(10000));
                Assert.False(File.Exists(helper.PortFile));
            }
        }
    }
}
