/*
 * Chooses how the agent runs: in a console when the session is interactive or "--console" is
 * passed, otherwise as a Windows service. Both paths create an AgentLoop and drive RunAsync with a
 * cancellation token, which Ctrl+C cancels in console mode and OnStop cancels for the service.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeRio.Agent.Legacy
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (Environment.UserInteractive || Array.Exists(args, a => string.Equals(a, "--console", StringComparison.OrdinalIgnoreCase)))
            {
                var cts = new CancellationTokenSource();
                // Setting e.Cancel keeps the process alive, so RunAsync can end on the token and
                // Main can return 0.
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
                Console.WriteLine(LegacyConstants.ProductName + " " + LegacyConstants.Version + " (console)");
                new AgentLoop().RunAsync(cts.Token).GetAwaiter().GetResult();
                return 0;
            }
            ServiceBase.Run(new LegacyAgentService());
            return 0;
        }
    }

    internal sealed class LegacyAgentService : ServiceBase
    {
        private CancellationTokenSource _cts;
        private Task _loop;

        public LegacyAgentService()
        {
            ServiceName = LegacyConstants.ServiceName;
            CanStop = true;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => new AgentLoop().RunAsync(_cts.Token));
        }

        protected override void OnStop()
        {
            try { _cts?.Cancel(); } catch { }
            // Waits at most 15 seconds for the loop; a fault or timeout is ignored so the stop
            // still completes.
            try { _loop?.Wait(TimeSpan.FromSeconds(15)); } catch { }
        }
    }
}
