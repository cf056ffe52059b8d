/*
 * Runs a polling loop that locates a hub, enrolls the machine when it has no credentials, and then
 * sends heartbeats carrying endpoint and file-share inventory and metrics. Each tick reloads
 * config and persisted state, resolves the hub URL, enrolls if needed, posts a heartbeat, applies
 * the returned config, runs any returned jobs and reports each result, then pushes file-system
 * audit events on their own throttle. _heartbeatSeconds is shared mutable state: the hub, failures
 * and job activity all write it, while the loop delay and the event-push throttle read it.
 * Clearing the stored credentials after a failed heartbeat is what makes the next tick re-enroll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeRio.Agent.Legacy
{
    internal sealed class AgentLoop
    {
        private readonly ConfigStore _config = new ConfigStore();
        private readonly StateStore _state = new StateStore();
        private readonly HubClient _hub = new HubClient();
        private readonly FileServerShareCollector _fs = new FileServerShareCollector();
        private readonly EndpointCollectorLegacy _endpoint = new EndpointCollectorLegacy();
        private readonly LegacyFsEventCollector _fsEvents = new LegacyFsEventCollector();
        /// <summary>
        /// Seconds to wait between ticks; the loop never waits less than 10 whatever is stored
        /// here.
        /// </summary>
        private int _heartbeatSeconds = 30;
        /// <summary>
        /// MinValue makes the first successful tick always pass the event-push throttle.
        /// </summary>
        private DateTime _lastEventPushUtc = DateTime.MinValue;
        /// <summary>
        /// Token returned by hub discovery, held only in memory and used by EnrollAsync as a
        /// fallback when tokenless enrollment fails.
        /// </summary>
        private string _discoveredEnrollmentToken;

        public async Task RunAsync(CancellationToken ct)
        {
            Log("Legacy agent " + LegacyConstants.Version + " başladı · " + HostFacts.Hostname);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await TickAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of ct ends the loop here; an OperationCanceledException
                    // raised for another reason falls through to the general catch and the loop
                    // keeps running.
                    break;
                }
                catch (Exception ex)
                {
                    Log("Tick hata: " + ex.Message);
                    // Keeps the post-error wait at 30 seconds or more, e.g. undoing the 3-second
                    // value set after jobs ran.
                    _heartbeatSeconds = Math.Max(_heartbeatSeconds, 30);
                }

                try
                {
                    // Floor of 10 seconds: after jobs set the interval to 3, the actual wait is
                    // 10.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, _heartbeatSeconds)), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task TickAsync(CancellationToken ct)
        {
            // Both are reloaded every tick rather than kept in fields, so values saved by earlier
            // steps are picked up.
            var config = _config.Load();
            var state = _state.Load();
            string hubUrl = await ResolveHubUrlAsync(config, state, ct).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(hubUrl))
            {
                Log("Hub bulunamadı — LAN UDP 5082 / AD SCP / agent.json bekleniyor");
                _heartbeatSeconds = 60;
                return;
            }

            // Missing either credential sends the agent through enrollment before anything else is
            // sent.
            if (string.IsNullOrWhiteSpace(state.AgentId) || string.IsNullOrWhiteSpace(state.DeviceToken))
            {
                await EnrollAsync(hubUrl, config, state, ct).ConfigureAwait(false);
                // EnrollAsync reports success only by saving state, so the state is reloaded and
                // rechecked; if it still lacks credentials, the next attempt waits 45 seconds.
                state = _state.Load();
                if (string.IsNullOrWhiteSpace(state.AgentId) || string.IsNullOrWhiteSpace(state.DeviceToken))
                {
                    _heartbeatSeconds = 45;
                    return;
                }
            }

            var metrics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var inventory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Both collectors write into the same case-insensitive dictionaries, which become the
            // heartbeat's Metrics and Inventory.
            _endpoint.Apply(inventory, metrics, TimeSpan.FromHours(6));
            _fs.ApplyTo(inventory, metrics);

            var req = new HeartbeatRequest
            {
                AgentVersion = LegacyConstants.Version + "+legacy-2008",
                OsDescription = HostFacts.OsDescription,
                IsDomainController = HostFacts.IsDomainController,
                DomainName = HostFacts.DomainName,
                IpAddress = HostFacts.PrimaryIp,
                SpoolerRunning = IsSpoolerRunning(),
                Metrics = metrics,
                Inventory = inventory
            };

            var resp = await _hub.HeartbeatAsync(hubUrl, state.AgentId, state.DeviceToken, req, ct).ConfigureAwait(false);
            // A null or unsuccessful response is treated as lost credentials: they are wiped and
            // saved, so the next tick enrolls again.
            if (resp == null || !resp.Success)
            {
                Log("Heartbeat başarısız — yeniden kayıt denenecek");
                state.AgentId = null;
                state.DeviceToken = null;
                _state.Save(state);
                _heartbeatSeconds = 30;
                return;
            }

            // Only a positive interval from the hub replaces the current one; zero or negative
            // keeps it.
            if (resp.HeartbeatIntervalSeconds > 0)
                _heartbeatSeconds = resp.HeartbeatIntervalSeconds;

            FileServerAgentConfig.Apply(resp.Config);
            FsObjectAuditingEnforcer.EnsureIfDue(TimeSpan.FromHours(1));

            if (resp.Jobs != null)
            {
                foreach (var job in resp.Jobs)
                {
                    if (job == null || string.IsNullOrWhiteSpace(job.Id)) continue;

                    // Results are strings: "OK:" may carry a second line of posture JSON, "FAIL:"
                    // marks failure, and a null result becomes empty.
                    string result = LegacyJobRunner.Execute(job.Type, job.PayloadJson) ?? "";
                    // A result also counts as failed if it contains the literal substring
                    // anywhere, whatever its prefix.
                    bool failed = result.StartsWith("FAIL:", StringComparison.OrdinalIgnoreCase)
                        || result.IndexOf("desteklemiyor", StringComparison.OrdinalIgnoreCase) >= 0;
                    string postureJson = null;
                    string message = result;
                    if (result.StartsWith("OK:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "OK:done\n{...}" gives message "done" and postureJson "{...}";
                        // "OK:done" alone gives message "done" and no posture.
                        string body = result.Substring(3);
                        int nl = body.IndexOf('\n');
                        if (nl >= 0)
                        {
                            message = body.Substring(0, nl).Trim();
                            postureJson = body.Substring(nl + 1).Trim();
                        }
                        else
                            message = body.Trim();
                    }
                    else if (result.StartsWith("FAIL:", StringComparison.OrdinalIgnoreCase))
                        message = result.Substring(5).Trim();

                    // The success flag is also false for an empty result, even though failed is
                    // false for it.
                    await _hub.CompleteJobAsync(hubUrl, state.AgentId, state.DeviceToken, job.Id,
                        !failed && !string.IsNullOrEmpty(result),
                        message,
                        ct,
                        postureJson).ConfigureAwait(false);

                    if (!failed)
                    {
                        // After an ACE change that is not marked failed, the share collector is
                        // asked for an immediate refresh so later inventory reflects the new
                        // permissions.
                        if (string.Equals(job.Type, "ntfsAddAce", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(job.Type, "ntfsRemoveAce", StringComparison.OrdinalIgnoreCase))
                            _fs.RequestImmediateRefresh();
                    }

                    Log("Job " + job.Type + ": " + message);
                }

                // Any job shortens the interval so follow-up jobs are fetched sooner; the loop
                // floor still makes it 10 seconds, and the hub's positive interval replaces it on
                // the next heartbeat.
                if (resp.Jobs.Count > 0)
                    _heartbeatSeconds = Math.Min(_heartbeatSeconds, 3);
            }

            // Reached only after a successful heartbeat, so events are sent only with credentials
            // the hub just accepted.
            await PushFsEventsAsync(hubUrl, state, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Any failure, such as the service being absent or access being denied, reports the
        /// spooler as not running.
        /// </summary>
        private static bool IsSpoolerRunning()
        {
            try
            {
                using (var sc = new ServiceController("Spooler"))
                    return sc.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Order: the last known URL if it probes as a panel hub; the configured URL if it probes,
        /// or even if it does not when auto-discovery is off; then discovery, which persists the
        /// URL and keeps its token; finally the unverified last known URL, or null.
        /// </summary>
        private async Task<string> ResolveHubUrlAsync(AgentConfig config, AgentState state, CancellationToken ct)
        {
            bool hasLastKnown = !string.IsNullOrWhiteSpace(state.LastKnownHubUrl);
            if (hasLastKnown)
                hasLastKnown = await HubDiscovery.IsPanelHubAsync(state.LastKnownHubUrl, ct).ConfigureAwait(false);
            if (hasLastKnown)
                return state.LastKnownHubUrl.Trim().TrimEnd('/');

            if (!string.IsNullOrWhiteSpace(config.HubBaseUrl))
            {
                var fixedUrl = config.HubBaseUrl.Trim().TrimEnd('/');
                if (await HubDiscovery.IsPanelHubAsync(fixedUrl, ct).ConfigureAwait(false))
                    return fixedUrl;

                if (!config.AutoDiscover)
                    return fixedUrl;
            }

            if (config.AutoDiscover)
            {
                var discovered = await HubDiscovery.DiscoverAsync(ct).ConfigureAwait(false);
                if (discovered != null && !string.IsNullOrWhiteSpace(discovered.HubBaseUrl))
                {
                    _discoveredEnrollmentToken = discovered.EnrollmentToken;
                    state.LastKnownHubUrl = discovered.HubBaseUrl;
                    _state.Save(state);
                    return discovered.HubBaseUrl;
                }
            }

            // Falls back to the last known URL without a successful probe, so a hub that is
            // briefly unreachable still gets a heartbeat attempt.
            return string.IsNullOrWhiteSpace(state.LastKnownHubUrl) ? null : state.LastKnownHubUrl.Trim().TrimEnd('/');
        }

        private async Task PushFsEventsAsync(string hubUrl, AgentState state, CancellationToken ct)
        {
            // Pushes at most every max(20, heartbeat) seconds; with a 3-second interval the gap is
            // 20 seconds.
            if (DateTime.UtcNow - _lastEventPushUtc < TimeSpan.FromSeconds(Math.Max(20, _heartbeatSeconds)))
                return;
            // The timestamp is set before collecting, so a timed-out or failed collection also
            // waits the full interval.
            _lastEventPushUtc = DateTime.UtcNow;
            List<SecurityEventDto> events;
            try
            {
                // Collection runs on the thread pool with a 12-second limit; on timeout the task
                // keeps running unobserved and its result is discarded.
                var collectTask = Task.Run(() => _fsEvents.Collect(200));
                if (!collectTask.Wait(TimeSpan.FromSeconds(12)))
                {
                    Log("FS audit toplama timeout (12s) — Security log yoğun olabilir");
                    return;
                }
                // Exceptions from Collect surface from Wait or Result as an AggregateException and
                // are logged by the catch below.
                events = collectTask.Result;
            }
            catch (Exception ex)
            {
                Log("FS audit toplama hata: " + ex.Message);
                return;
            }
            if (events.Count == 0)
            {
                if (!string.IsNullOrWhiteSpace(_fsEvents.LastError))
                    Log("FS audit 0 olay · " + _fsEvents.LastError);
                return;
            }
            // A failed post is only logged; this method keeps no copy of the events for a retry.
            if (await _hub.PostEventsAsync(hubUrl, state.AgentId, state.DeviceToken, events, ct).ConfigureAwait(false))
                Log("FS audit olayları gönderildi: " + events.Count);
            else
                Log("FS audit gönderilemedi: " + events.Count + " olay");
        }

        private async Task EnrollAsync(string hubUrl, AgentConfig config, AgentState state, CancellationToken ct)
        {
            // The machine GUID is fixed on first enrollment and reused afterwards, even if
            // HostFacts later reports another.
            state.MachineGuid = string.IsNullOrWhiteSpace(state.MachineGuid) ? HostFacts.MachineGuid : state.MachineGuid;

            EnrollResponse r = null;
            // A null token is sent as an empty string; every request shares the persisted
            // MachineGuid.
            Func<string, EnrollRequest> makeReq = token => new EnrollRequest
            {
                EnrollmentToken = token ?? "",
                Hostname = HostFacts.Hostname,
                MachineGuid = state.MachineGuid,
                AgentVersion = LegacyConstants.Version + "+legacy-2008",
                OsDescription = HostFacts.OsDescription,
                IsDomainController = HostFacts.IsDomainController,
                DomainName = HostFacts.DomainName,
                IpAddress = HostFacts.PrimaryIp
            };

            // A configured token gets one attempt; otherwise a tokenless attempt runs first, then
            // the discovered token if one is held.
            if (!string.IsNullOrWhiteSpace(config.EnrollmentToken))
                r = await _hub.EnrollAsync(hubUrl, makeReq(config.EnrollmentToken), false, ct).ConfigureAwait(false);
            else
            {
                r = await _hub.EnrollAsync(hubUrl, makeReq(""), true, ct).ConfigureAwait(false);
                if (r == null || !r.Success)
                {
                    if (!string.IsNullOrWhiteSpace(_discoveredEnrollmentToken))
                        r = await _hub.EnrollAsync(hubUrl, makeReq(_discoveredEnrollmentToken), false, ct).ConfigureAwait(false);
                }
            }

            // Success needs both an agent id and a device token; the hub URL is stored as last
            // known so the next resolve tries it first.
            if (r != null && r.Success && !string.IsNullOrWhiteSpace(r.AgentId) && !string.IsNullOrWhiteSpace(r.DeviceToken))
            {
                state.AgentId = r.AgentId;
                state.DeviceToken = r.DeviceToken;
                state.LastKnownHubUrl = hubUrl;
                _state.Save(state);
                if (r.HeartbeatIntervalSeconds > 0)
                    _heartbeatSeconds = r.HeartbeatIntervalSeconds;
                Log("Kayıt OK · " + r.AgentId);
            }
            else
                Log("Kayıt başarısız: " + (r?.Error ?? "bilinmiyor"));
        }

        /// <summary>
        /// Writes to a log file under DataRoot and to the Windows event log (source
        /// "BelbeRioAgentLegacy", event id 1000), each in its own try, so one failing sink does not
        /// stop the other and logging never throws into the loop.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                System.IO.Directory.CreateDirectory(LegacyConstants.DataRoot);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(LegacyConstants.DataRoot, "legacy-agent.log"),
                    DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            }
            catch { }

            try
            {
                EventLog.WriteEntry("BelbeRioAgentLegacy", message, EventLogEntryType.Information, 1000);
            }
            catch { }
        }
    }
}
