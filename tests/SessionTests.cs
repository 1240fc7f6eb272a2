/*
 * Sessions, usage values, heartbeats and failure events, through the real provider and the
 * service stand-in.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace NationalInstruments.UDC.Engagement.Tests
{
    public class SessionTests
    {
        [Fact]
        public void CreateSessionOpensASessionWithItsMetadataAndAnEmptyProductKeyIsAFailure()
        {
            using (var helper = new Helper().StartStub().StartContext())
            {
                Assert.True(helper.CreateSession().Success);
                var session = helper.WaitForStub("session ");
                // The stub prints the request it received as JSON with its keys in the order the
                // provider sent them, so these fields appear side by side and the metadata keeps
                // its property names.
                Assert.Contains("\"productKey\":\"key\",\"userId\":\"user\",\"internalStatus\":\"internal\"", session);
                Assert.Contains("\"UdcVersion\":\"1.0\",\"UdcBuild\":\"7\",\"CeipSessionId\":\"ceip\",\"ProcessBitness\":\"64\",\"ProductName\":\"Foo\",\"ProductVersion\":\"2.1\",\"ProductLocale\":\"en\"", session);

                // An empty product key makes the stub answer 400; the call still reports success,
                // and the failure shows up instead as the single failure event, since the first
                // session succeeded.
                Assert.True(helper.CreateSession(string.Empty).Success);
                var failure = Assert.Single(helper.Client.GetFailureEvents(new ServiceRequest()).FailureEvents);
                Assert.Equal("CreateSession", failure.Name);
                Assert.Contains("400", failure.Exception);
            }
        }

        [Fact]
        public void CloseSessionClosesTheSessionWithTheService()
        {
            using (var helper = new Helper().StartStub().StartContext())
            {
                helper.CreateSession();
                Assert.True(helper.Client.CloseSession(new ServiceRequest()).Success);
                // Waits for the stub to print the close before going on.
                helper.WaitForStub("close ");

                // After the close the stub answers 404 for the session's paths, so this usage
                // value becomes one LogUsageData failure.
                helper.LogUsageData("OpenedVI");
                Assert.Equal("LogUsageData", Assert.Single(helper.Client.GetFailureEvents(new ServiceRequest()).FailureEvents).Name);
            }
        }

        [Fact]
        public void UsageValuesReachTheServiceAndRestartTheHeartbeat()
        {
            // With a heartbeat interval of 1500 ms and a usage value every 500 ms, the test
            // expects no heartbeat while usage goes on, because each usage value restarts the
            // heartbeat wait, and one once usage stops.
            using (var helper = new Helper().StartStub().StartContext(heartbeatInterval: 1500))
            {
                helper.Client.Initialize(new InitializeRequest { ProcessId = Process.GetCurrentProcess().Id });
                helper.CreateSession();
                // Six rounds take about 3000 ms, twice the interval, yet no gap between usage
                // values reaches 1500 ms.
                for (var i = 0; i < 6; i++)
                {
                    Assert.True(helper.LogUsageData("OpenedVI").Success);
                    Thread.Sleep(500);
                }

                // All six values must have reached the stub, each printed once with its name and
                // value.
                Assert.Equal(6, helper.StubLines().Count(l => l.Contains("\"name\":\"OpenedVI\",\"value\":\"1\"")));
                Assert.DoesNotContain(helper.StubLines(), l => l.StartsWith("heartbeat "));
                helper.WaitForStub("heartbeat ");
            }
        }

        [Fact]
        public void GetFailureEventsListsTheFailuresWhileTheServiceIsDownWithAMarkerPastTheCap()
        {
            // No stub is started, so every call to the service fails.
            using (var helper = new Helper().StartContext())
            {
                helper.CreateSession();
                for (var i = 0; i < 105; i++)
                {
                    Assert.True(helper.LogUsageData("OpenedVI").Success);
                }

                var failures = helper.Client.GetFailureEvents(new ServiceRequest()).FailureEvents;
                // One CreateSession failure and 105 LogUsageData failures make 106, but the list
                // is expected to stop at 100 failures plus one marker, giving 101 entries.
                Assert.Equal(101, failures.Count);
                Assert.Equal("CreateSession", failures[0].Name);
                Assert.Equal("LogUsageData", failures[99].Name);
                // Nothing listens on the service port, so each failure is a WebException.
                Assert.Contains("WebException", failures[99].Exception);
                Assert.Equal("Gainsight failure event buffer exceeded.", failures[100].Name);
            }
        }
    }
}
