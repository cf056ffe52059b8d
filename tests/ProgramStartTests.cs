/*
 * Starts the built LegacyAgent.exe twice: first under mono with --console, then under
 * mono-service. Each run is confirmed by the start line the agent appends to its log, read only
 * after the log length recorded before that run.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace BelbeRio.Agent.Legacy.Tests
{
    /// <summary>LegacyAgent.exe started as a person starts it: in the foreground and as a service.</summary>
    public class ProgramStartTests
    {
        private static readonly string Exe = Path.Combine(Path.GetDirectoryName(typeof(ProgramStartTests).Assembly.Location), "LegacyAgent.exe");
        private static readonly string LogFile = Path.Combine(LegacyConstants.DataRoot, "legacy-agent.log");

        /// <summary>
        /// Reads from the given offset, so start lines from earlier runs do not count. OpenOrCreate
        /// with FileShare.ReadWrite lets the check run before the log exists and while the agent is
        /// writing to it. Math.Min handles a log that is shorter than the offset.
        /// </summary>
        private static Func<bool> StartLineAfter(long offset)
        {
            return () =>
            {
                using (var fs = new FileStream(LogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(Math.Min(offset, fs.Length), SeekOrigin.Begin);
                    return new StreamReader(fs).ReadToEnd().Contains("Legacy agent " + LegacyConstants.Version + " başladı");
                }
            };
        }

        [Fact]
        public void StartsInTheForegroundAndAsAService()
        {
            using (var hub = new HubProcess("--token T-3"))
            {
                TestSupport.WriteAgentFiles(JsonConvert.SerializeObject(new { HubBaseUrl = hub.Url, EnrollmentToken = "T-3", AutoDiscover = false }), null);

                long offset = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
                var console = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" --console") { UseShellExecute = false, RedirectStandardOutput = true });
                try
                {
                    // The first line on standard output must be the version banner with the
                    // console marker.
                    Assert.Equal("BelbeRio Agent (Legacy 2008) " + LegacyConstants.Version + " (console)", console.StandardOutput.ReadLine());
                    TestSupport.WaitFor(StartLineAfter(offset), "start line of the console run");
                }
                finally
                {
                    console.Kill();
                }

                // The offset is taken again so that only the service's own start line counts.
                offset = new FileInfo(LogFile).Length;
                var lockFile = Path.Combine(TestSupport.NewFolder(), "agent.lock");
                // mono-service returns once the service is started and writes its process id into
                // the -l: lock file, so WaitForExit waits only for the launcher.
                Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " \"" + Exe + "\"") { UseShellExecute = false }).WaitForExit();
                TestSupport.WaitFor(StartLineAfter(offset), "start line of the service");
                var pid = File.ReadAllText(lockFile).Trim();
                // The service must stop on its own after kill, which is checked by its /proc entry
                // disappearing within 30 seconds.
                Process.Start("kill", pid).WaitForExit();
                TestSupport.WaitFor(() => !Directory.Exists("/proc/" + pid), "service stop on kill", 30);
            }
        }
    }
}
