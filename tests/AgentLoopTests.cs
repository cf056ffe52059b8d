using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelbeRio.Agent.Legacy.Tests
{
    /// <summary>The agent's loop as the program runs it, against the hub stand-in.</summary>
    public class AgentLoopTests
    {
        /// <summary>
        /// Cancelling in the finally block stops the loop even when whileRunning throws, for
        /// example on a WaitFor timeout. The loop then gets up to 30 seconds to end before the test
        /// goes on to read the files.
        /// </summary>
        private static void RunLoop(Action whileRunning)
        {
            var cts = new CancellationTokenSource();
            var loop = Task.Run(() => new AgentLoop().RunAsync(cts.Token));
            try
            {
                whileRunning();
            }
            finally
            {
                cts.Cancel();
                loop.Wait(TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Loads state.json again on every call, so a polling condition sees the loop's latest
        /// write rather than a cached copy.
        /// </summary>
        private static AgentState State()
        {
            return new StateStore().Load();
        }

        [Fact]
        public void RefusedHeartbeatClearsIdentityThenEnrollsWithTokenAndSendsHeartbeat()
        {
            // state.json carries an identity this hub never issued, so the first heartbeat is
            // refused.
            using (var hub = new HubProcess("--token T-1 --interval 10"))
            {
                TestSupport.WriteAgentFiles(
                    JsonConvert.SerializeObject(new { HubBaseUrl = hub.Url, EnrollmentToken = "T-1", AutoDiscover = false }),
                    JsonConvert.SerializeObject(new { AgentId = "old", DeviceToken = "unknown", LastKnownHubUrl = hub.Url }));
                RunLoop(() =>
                {
                    // The refusal must first clear AgentId and DeviceToken. Only after that can
                    // the loop enroll with token T-1 and send a heartbeat under the new identity.
                    TestSupport.WaitFor(() => State().AgentId == null, "identity cleared");
                    Assert.Null(State().DeviceToken);
                    TestSupport.WaitFor(() => hub.OutFile("heartbeat-") != null, "heartbeat after enrollment");
                });

                var enroll = JObject.Parse(hub.OutFile("enrollments"));
                Assert.Equal("/api/v1/agents/enroll", (string)enroll["path"]);
                Assert.Equal("T-1", (string)enroll["request"]["EnrollmentToken"]);
                Assert.Equal(HostFacts.Hostname, (string)enroll["request"]["Hostname"]);
                var state = State();
                Assert.Equal((string)enroll["agentId"], state.AgentId);
                Assert.Equal(hub.Url, state.LastKnownHubUrl);

                // The heartbeat file is named after the new AgentId, which shows the heartbeat
                // used the identity returned by enrollment.
                var hb = JObject.Parse(hub.OutFile("heartbeat-" + state.AgentId));
                Assert.Equal(HostFacts.OsDescription, (string)hb["OsDescription"]);
                Assert.Equal(HostFacts.PrimaryIp, (string)hb["IpAddress"]);
                Assert.Equal("legacy-2008", (string)hb["Metrics"]["agentChannel"]);
                Assert.NotNull(hb["Metrics"]["fsShareCount"]);
                Assert.NotNull(hb["Inventory"]["fsGrowthJson"]);
                Assert.NotNull(hb["Inventory"]["fsFimJson"]);
            }
        }

        [Fact]
        public void WithoutAgentJsonFindsHubByLanBeaconAndEnrollsWithItsToken()
        {
            // The beacon is a broadcast: it may only be sent inside run-tests.sh's private namespace.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == "v1"),
                "run inside the private network namespace of run-tests.sh");
            // Both agent files are removed, so the hub URL and the enrollment token can only come
            // from the beacon. InvalidateCache drops a hub found by an earlier test, so discovery
            // really runs.
            using (var hub = new HubProcess("--token BEACON-1 --beacon"))
            {
                TestSupport.WriteAgentFiles(null, null);
                HubDiscovery.InvalidateCache();
                RunLoop(() => TestSupport.WaitFor(() => hub.OutFile("heartbeat-") != null, "heartbeat"));

                var enroll = JObject.Parse(hub.OutFile("enrollments"));
                Assert.Equal("BEACON-1", (string)enroll["request"]["EnrollmentToken"]);
                Assert.Equal(hub.Url, State().LastKnownHubUrl);
            }
        }

        [Fact]
        public void RunsHubJobsAndPushesAuditEvents()
        {
            var folder = Path.Combine(TestSupport.NewFolder(), "Yeni");
            // The 4663 entry is written before the loop starts, and the test expects its
            // ObjectName among the pushed events.
            TestSupport.WriteSecurityEvent(4663, "S-1-5-21-1", "zeynep", "CORP", "Security", "File", "", @"D:\Ortak\rapor.docx", "0x1", "%%4416", "0x1", "0x4", @"C:\Windows\explorer.exe");
            using (var hub = new HubProcess("--token T-2"))
            {
                File.WriteAllText(Path.Combine(hub.Jobs, "create.json"),
                    JsonConvert.SerializeObject(new { type = "ntfsCreateFolder", payloadJson = JsonConvert.SerializeObject(new { path = folder }) }));
                // printerReset is a type the agent does not handle, so this job must complete with
                // Success false.
                File.WriteAllText(Path.Combine(hub.Jobs, "odd.json"), "{\"type\":\"printerReset\",\"payloadJson\":\"{}\"}");
                TestSupport.WriteAgentFiles(JsonConvert.SerializeObject(new { HubBaseUrl = hub.Url, EnrollmentToken = "T-2", AutoDiscover = false }), null);
                RunLoop(() => TestSupport.WaitFor(() => hub.OutFile("events") != null && hub.OutFile("complete-odd") != null, "job results and events"));

                Assert.True(Directory.Exists(folder));
                var created = JObject.Parse(hub.OutFile("complete-create"));
                Assert.True((bool)created["Success"]);
                Assert.Equal("Klasör oluşturuldu: " + folder, (string)created["Message"]);
                var odd = JObject.Parse(hub.OutFile("complete-odd"));
                Assert.False((bool)odd["Success"]);
                Assert.Contains("desteklemiyor: printerReset", (string)odd["Message"]);
                // The events file holds one JSON object per line. Empty lines are dropped before
                // parsing.
                Assert.Contains(@"D:\Ortak\rapor.docx", hub.OutFile("events").Split('\n').Where(l => l != "").Select(l => (string)JObject.Parse(l)["ObjectName"]));
            }
        }
    }
}
