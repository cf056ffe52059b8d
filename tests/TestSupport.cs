using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelbeRio.Agent.Legacy;
using Xunit;

// The tests share the agent's data folder and its static settings, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelbeRio.Agent.Legacy.Tests
{
    /// <summary>The hub stand-in of stubs/hub, run under mono on a free loopback port.</summary>
    internal sealed class HubProcess : IDisposable
    {
        private readonly Process _process;

        public HubProcess(string args)
        {
            // Binding to port 0 picks a free port. The listener is stopped before the hub binds
            // that port, so the port is only known to be free at that moment.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            Out = TestSupport.NewFolder();
            Jobs = TestSupport.NewFolder();
            var exe = Path.Combine(Path.GetDirectoryName(typeof(HubProcess).Assembly.Location), "HubStandIn.exe");
            _process = Process.Start(new ProcessStartInfo("mono",
                "\"" + exe + "\" --prefix " + Url + "/ --out \"" + Out + "\" --jobs \"" + Jobs + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true });
            _process.BeginOutputReadLine();
            // The hub counts as started once the agent's own hub check accepts its URL. .Result
            // blocks until that check answers.
            TestSupport.WaitFor(() => HubDiscovery.IsPanelHubAsync(Url, CancellationToken.None).Result, "hub stand-in start");
        }

        public string Url { get; }
        public string Out { get; }
        public string Jobs { get; }

        public string OutFile(string prefix)
        {
            // Returns the contents of the first file whose name starts with prefix, or null if
            // there is none. When several files match, which one comes first depends on GetFiles.
            var files = Directory.GetFiles(Out, prefix + "*");
            return files.Length > 0 ? File.ReadAllText(files[0]) : null;
        }

        public void Dispose()
        {
            // Errors from Kill, such as the process having already exited, are ignored.
            try { _process.Kill(); } catch { }
        }
    }

    internal static class TestSupport
    {
        public static string NewFolder()
        {
            // Each call makes a new folder named by a GUID under legacy-agent-tests in the temp
            // path. Nothing here deletes these folders.
            var dir = Path.Combine(Path.GetTempPath(), "legacy-agent-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Checks the condition every 200 ms and throws TimeoutException naming what once the
        /// deadline has passed. The default deadline is 60 seconds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("waited for " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>Writes agent.json and state.json (null leaves the file out).</summary>
        public static void WriteAgentFiles(string agentJson, string stateJson)
        {
            Directory.CreateDirectory(LegacyConstants.DataRoot);
            foreach (var f in new[] { Tuple.Create("agent.json", agentJson), Tuple.Create("state.json", stateJson) })
            {
                var path = Path.Combine(LegacyConstants.DataRoot, f.Item1);
                // The old file is always deleted first, so passing null leaves that file absent.
                File.Delete(path);
                if (f.Item2 != null)
                    File.WriteAllText(path, f.Item2);
            }
        }

        public static void WriteSecurityEvent(long eventId, params string[] values)
        {
            // The event source is registered on the Security log once. The values are written as
            // the entry's insertion strings in a SuccessAudit entry.
            if (!EventLog.SourceExists("LegacyAgentTests"))
                EventLog.CreateEventSource("LegacyAgentTests", "Security");
            using (var log = new EventLog("Security") { Source = "LegacyAgentTests" })
                log.WriteEvent(new EventInstance(eventId, 0, EventLogEntryType.SuccessAudit), values);
        }

        /// <summary>A WMI stand-in file for this process's queries.</summary>
        public static void UseWmiFile(string json)
        {
            var file = Path.Combine(NewFolder(), "wmi.json");
            File.WriteAllText(file, json);
            // The variable is set for the whole process, so every later WMI query in this process
            // reads this file until another call replaces it.
            Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", file);
        }
    }
}
