/*
 * Collects file-server health data through WMI queries and bounded walks of share folders, and
 * publishes it as string metrics and JSON inventory entries. ApplyTo is the only public entry
 * point: when the 15-minute due time has passed and no refresh is running, it queues Collect on
 * the thread pool, then copies whatever Snapshot was last completed into the caller's dictionaries
 * without waiting. Collect enumerates shares first, because the stale-file walk, ACL listing,
 * discovery sampling and growth sampling all work from that share list. Discovery results,
 * folder-size baselines and disk/network rates live in instance fields and carry over between
 * calls, each on its own timer. RequestImmediateRefresh only clears the due time, so the next
 * ApplyTo call starts the work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Newtonsoft.Json;

namespace BelbeRio.Agent.Legacy
{
    /// <summary>
    /// All cross-call state lives in instance fields, so growth deltas, cached discovery results
    /// and perf rates only accumulate while the same instance is reused.
    /// </summary>
    internal sealed class FileServerShareCollector
    {
        /// <summary>
        /// Total number of file visits the stale-file walk may spend in one Collect, shared by ref
        /// across every share in order.
        /// </summary>
        private const int StaleFileBudget = 2500;
        /// <summary>
        /// Largest number of individual stale files kept in the stale-files JSON after sorting by
        /// size.
        /// </summary>
        private const int MaxStaleFileSamples = 300;
        /// <summary>
        /// Used as three separate caps: folder rows in the stale JSON, files read per subfolder in
        /// SampleStale, and shadow copies listed in the shadows JSON.
        /// </summary>
        private const int MaxStaleFolderSamples = 80;
        /// <summary>
        /// Rules are read as SecurityIdentifier and compared by value against these two SIDs, so
        /// the check does not depend on localized account names.
        /// </summary>
        private static readonly SecurityIdentifier EveryoneSid = new SecurityIdentifier("S-1-1-0");
        private static readonly SecurityIdentifier AuthenticatedUsersSid = new SecurityIdentifier("S-1-5-11");

        /// <summary>
        /// Due time for the next background Collect; MinValue makes the first ApplyTo call start
        /// one.
        /// </summary>
        private DateTime _nextUtc = DateTime.MinValue;
        private DateTime _nextDiscoveryUtc = DateTime.MinValue;
        private DateTime _nextPerfUtc = DateTime.MinValue;
        /// <summary>
        /// Replaced as a whole by the worker thread; ApplyTo reads the reference once so one call
        /// reports a single consistent snapshot, and Empty gives zeros until the first Collect
        /// finishes.
        /// </summary>
        private Snapshot _last = Snapshot.Empty;
        /// <summary>
        /// Last discovery results, returned unchanged while discovery is not yet due again.
        /// </summary>
        private string _lastDiscoveryJson = "[]";
        private int _lastPii;
        private int _lastDlp;
        /// <summary>
        /// Written by UpdateGrowthSample on the worker thread and read directly by ApplyTo, not
        /// carried through Snapshot.
        /// </summary>
        private string _growthJson = "[]";
        /// <summary>
        /// Folder sizes from the previous growth sample, keyed by path case-insensitively; the
        /// baseline for the next delta.
        /// </summary>
        private readonly Dictionary<string, long> _prevFolderBytes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// MinValue means no previous sample exists, which keeps every rate at zero on the first
        /// run.
        /// </summary>
        private DateTime _prevFolderUtc = DateTime.MinValue;
        /// <summary>
        /// 0 when idle, 1 while a Collect is queued or running; flipped with CompareExchange so at
        /// most one refresh is in flight.
        /// </summary>
        private int _refreshBusy;
        /// <summary>
        /// Rates from the last successful perf query; they keep their previous values when a query
        /// fails.
        /// </summary>
        private long _diskReadBps;
        private long _diskWriteBps;
        private long _netReceiveBps;
        private long _netSendBps;

        /// <summary>
        /// One sampled folder with its current size and its growth since the previous sample.
        /// </summary>
        private sealed class GrowthRow
        {
            public string Path { get; set; }
            public string Share { get; set; }
            public long SizeBytes { get; set; }
            public long DeltaBytes { get; set; }
            public long RateBytesPerHour { get; set; }
        }

        /// <summary>
        /// Never blocks on collection: counters and JSON come from the last finished Collect, while
        /// config flags and perf rates are read fresh on every call.
        /// </summary>
        public void ApplyTo(Dictionary<string, string> inventory, Dictionary<string, string> metrics)
        {
            // CompareExchange only runs once the time check passes, so the busy flag is taken only
            // when a refresh is actually due.
            if (DateTime.UtcNow >= _nextUtc
                && Interlocked.CompareExchange(ref _refreshBusy, 1, 0) == 0)
            {
                // The due time is pushed forward before queuing, so calls during a long or failing
                // Collect do not queue another for 15 minutes.
                _nextUtc = DateTime.UtcNow.AddMinutes(15);
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        // Any exception leaves _last as it was, so the previous snapshot keeps
                        // being reported.
                        _last = Collect();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Releases the flag whether Collect succeeded or threw, so the next due
                        // call can queue again.
                        Interlocked.Exchange(ref _refreshBusy, 0);
                    }
                });
            }

            // Copied once so every value below comes from the same snapshot, even if the worker
            // replaces _last mid-call.
            var snap = _last;
            metrics["fsShareCount"] = snap.ShareCount.ToString();
            metrics["fsSessionCount"] = snap.SessionCount.ToString();
            metrics["fsRiskyShareCount"] = snap.RiskyCount.ToString();
            metrics["fsDiskCriticalCount"] = snap.DiskCriticalCount.ToString();
            metrics["fsStaleFileCount"] = snap.StaleFileCount.ToString();
            metrics["fsStaleBytes"] = snap.StaleBytes.ToString();
            metrics["fsShadowCount"] = snap.ShadowCount.ToString();
            metrics["fsPiiHitCount"] = snap.PiiHitCount.ToString();
            metrics["fsDlpHitCount"] = snap.DlpHitCount.ToString();
            // Config values are reported directly rather than from the snapshot, so a config
            // change shows on the next call.
            metrics["fsDiscoveryEnabled"] = FileServerAgentConfig.DiscoveryEnabled ? "1" : "0";
            metrics["fsDiscoveryIntervalMinutes"] = FileServerAgentConfig.DiscoveryIntervalMinutes.ToString();
            metrics["fsAutoEnableObjectAuditing"] = FileServerAgentConfig.AutoEnableObjectAuditing ? "1" : "0";
            // Runs on the caller's thread, throttled to one WMI query pair every 20 seconds.
            RefreshPerfIfDue();
            metrics["fsDiskReadBps"] = _diskReadBps.ToString(CultureInfo.InvariantCulture);
            metrics["fsDiskWriteBps"] = _diskWriteBps.ToString(CultureInfo.InvariantCulture);
            metrics["fsNetReceiveBps"] = _netReceiveBps.ToString(CultureInfo.InvariantCulture);
            metrics["fsNetSendBps"] = _netSendBps.ToString(CultureInfo.InvariantCulture);
            // When the status is blank, this key is left untouched.
            if (!String.IsNullOrWhiteSpace(FsObjectAuditingEnforcer.LastStatus))
                metrics["fsObjectAuditingStatus"] = FsObjectAuditingEnforcer.LastStatus;
            metrics["agentChannel"] = "legacy-2008";
            // Empty holds "[]" for every JSON field, so these keys are written even before the
            // first collection; only null or "" skips them.
            if (!String.IsNullOrEmpty(snap.SharesJson))
                inventory["fsSharesJson"] = snap.SharesJson;
            if (!String.IsNullOrEmpty(snap.DisksJson))
                inventory["fsDisksJson"] = snap.DisksJson;
            if (!String.IsNullOrEmpty(snap.AclJson))
                inventory["fsAclSummaryJson"] = snap.AclJson;
            if (!String.IsNullOrEmpty(snap.ShadowsJson))
                inventory["fsShadowsJson"] = snap.ShadowsJson;
            if (!String.IsNullOrEmpty(snap.SessionsJson))
                inventory["fsSessionsJson"] = snap.SessionsJson;
            if (!String.IsNullOrEmpty(snap.DiscoveryJson))
                inventory["fsDiscoveryJson"] = snap.DiscoveryJson;
            if (!String.IsNullOrEmpty(snap.StaleFilesJson))
                inventory["fsStaleFilesJson"] = snap.StaleFilesJson;
            // Always written, since growth JSON starts as "[]" and is never set to null here.
            inventory["fsGrowthJson"] = _growthJson;
            inventory["fsCollectedAtUtc"] = snap.CollectedAtUtc;
            inventory["agentChannel"] = "legacy-2008";
            // Called after all keys above are set.
            FsFimCollector.ApplyTo(inventory);
        }

        /// <summary>
        /// If a Collect is already running, the busy flag blocks the next call but _nextUtc stays
        /// at MinValue, so the first call after it finishes queues a new one.
        /// </summary>
        public void RequestImmediateRefresh()
        {
            _nextUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Shares come first because the later steps use them. Each later section has its own
        /// catch, so a failing WMI class leaves only that section empty. An exception from the
        /// share query itself escapes and ApplyTo keeps the old snapshot.
        /// </summary>
        private Snapshot Collect()
        {
            var shares = new List<ShareRow>();
            // Query returns a fully loaded list; each object is disposed in the finally, including
            // skipped rows.
            foreach (ManagementObject mo in Query("SELECT Name, Path, Type FROM Win32_Share"))
            {
                try
                {
                    var type = Convert.ToUInt32(mo["Type"] ?? 0);
                    // Masks off the top four bits: type 0 and 0x80000000 both mask to 0 and are
                    // kept, while type 1 is skipped.
                    if ((type & 0x0FFFFFFF) != 0)
                        continue;
                    var name = mo["Name"]?.ToString() ?? "";
                    // Blank names and names ending in "$" are skipped.
                    if (String.IsNullOrWhiteSpace(name) || name.EndsWith("$", StringComparison.Ordinal))
                        continue;
                    var path = mo["Path"]?.ToString() ?? "";
                    // The ACL check runs once per share here and its result is reused for the risk
                    // count, the shares JSON and discovery hints.
                    shares.Add(new ShareRow(name, path, IsEveryoneFullControl(path)));
                }
                catch
                {
                }
                finally
                {
                    mo.Dispose();
                }
            }

            // sessionCount counts every connection row, while the list below aggregates rows per
            // user and share.
            var sessionCount = 0;
            var sessions = new List<object>();
            try
            {
                var sessionAgg = new Dictionary<string, Tuple<string, string, string, int>>(StringComparer.OrdinalIgnoreCase);
                foreach (ManagementObject mo in Query("SELECT ShareName, UserName, ComputerName FROM Win32_ServerConnection"))
                {
                    try
                    {
                        sessionCount++;
                        var user = mo["UserName"] != null ? mo["UserName"].ToString() : "?";
                        var client = mo["ComputerName"] != null ? mo["ComputerName"].ToString() : "";
                        var shareName = mo["ShareName"] != null ? mo["ShareName"].ToString() : "";
                        // The NUL separator keeps user and share apart in one key; the dictionary
                        // compares keys case-insensitively.
                        var key = user + "\0" + shareName;
                        if (sessionAgg.ContainsKey(key))
                        {
                            var prev = sessionAgg[key];
                            // The first non-empty client name seen for a user/share pair is kept;
                            // later clients only raise the count.
                            var mergedClient = String.IsNullOrEmpty(prev.Item3) ? client : prev.Item3;
                            sessionAgg[key] = Tuple.Create(user, shareName, mergedClient, prev.Item4 + 1);
                        }
                        else
                        {
                            sessionAgg[key] = Tuple.Create(user, shareName, client, 1);
                        }
                    }
                    finally
                    {
                        mo.Dispose();
                    }
                }

                // Only the 200 pairs with the most connections are serialized; sessionCount still
                // reflects every row.
                sessions = sessionAgg.Values
                    .OrderByDescending(delegate(Tuple<string, string, string, int> v) { return v.Item4; })
                    .Take(200)
                    .Select(delegate(Tuple<string, string, string, int> v)
                    {
                        return (object)new
                        {
                            user = v.Item1,
                            clientAddress = v.Item3,
                            share = v.Item2,
                            connections = v.Item4
                        };
                    })
                    .ToList();
            }
            catch
            {
            }

            var disks = new List<object>();
            var diskCritical = 0;
            try
            {
                foreach (ManagementObject mo in Query("SELECT DeviceID, FreeSpace, Size, DriveType, VolumeName FROM Win32_LogicalDisk WHERE DriveType=3"))
                {
                    try
                    {
                        var size = Convert.ToUInt64(mo["Size"] ?? 0UL);
                        var free = Convert.ToUInt64(mo["FreeSpace"] ?? 0UL);
                        // A zero size yields 100 percent and is never critical. Example: 10 GB
                        // free of 100 GB gives 10.0, which is under 15, so the disk counts as
                        // critical.
                        var freePct = size > 0 ? (double)free * 100.0 / (double)size : 100.0;
                        var critical = size > 0 && freePct < 15;
                        if (critical)
                            diskCritical++;
                        disks.Add(new
                        {
                            deviceId = mo["DeviceID"] != null ? mo["DeviceID"].ToString() : "",
                            volumeName = mo["VolumeName"] != null ? mo["VolumeName"].ToString() : "",
                            freeBytes = free,
                            totalBytes = size,
                            freePercent = Math.Round(freePct, 1),
                            critical
                        });
                    }
                    finally
                    {
                        mo.Dispose();
                    }
                }
            }
            catch
            {
            }

            var shadows = new List<object>();
            var shadowCount = 0;
            try
            {
                // shadowCount counts every shadow copy, while the list stops at 80 entries.
                foreach (ManagementObject mo in Query("SELECT ID, VolumeName, InstallDate, ClientAccessible FROM Win32_ShadowCopy"))
                {
                    try
                    {
                        shadowCount++;
                        // continue still reaches the finally, so skipped rows are disposed too.
                        if (shadows.Count >= MaxStaleFolderSamples)
                            continue;
                        shadows.Add(new
                        {
                            id = mo["ID"] != null ? mo["ID"].ToString() : "",
                            volumeName = mo["VolumeName"] != null ? mo["VolumeName"].ToString() : "",
                            installDate = mo["InstallDate"] != null ? mo["InstallDate"].ToString() : "",
                            clientAccessible = Convert.ToBoolean(mo["ClientAccessible"] ?? false)
                        });
                    }
                    finally
                    {
                        mo.Dispose();
                    }
                }
            }
            catch
            {
            }

            var staleCount = 0;
            var staleBytes = 0L;
            // One budget shared by ref across all shares; once the early shares use it up, later
            // shares are not sampled at all.
            var budget = StaleFileBudget;
            // Files last written strictly before this cutoff, RotStaleDays ago, count as stale.
            var staleCutoff = DateTime.UtcNow.AddDays(-FileServerAgentConfig.RotStaleDays);
            var staleHits = new List<StaleHit>(512);
            foreach (var share in shares)
                SampleStale(share.Name, share.Path, staleCutoff, ref staleCount, ref staleBytes, ref budget, staleHits);

            // Counts cover every stale file found, while the JSON holds only the capped subset.
            var staleFilesJson = BuildStaleFilesJson(staleHits);

            // Full ACL detail for the first 40 shares only, each with up to 40 entries from
            // ListAclEntries.
            var acl = shares.Take(40).Select(delegate(ShareRow s)
            {
                return new
                {
                    name = s.Name,
                    path = s.Path,
                    everyoneFull = s.EveryoneFull,
                    entries = ListAclEntries(s.Path)
                };
            }).ToList();

            // Counted over all shares, not just the 200 serialized below.
            var riskyCount = shares.Count(delegate(ShareRow s) { return s.EveryoneFull; });

            // At most 200 shares are serialized, while ShareCount reports the full count.
            var sharesJson = JsonConvert.SerializeObject(shares.Take(200).Select(delegate(ShareRow s)
            {
                return new
                {
                    name = s.Name,
                    path = s.Path,
                    everyoneFull = s.EveryoneFull,
                    riskSummary = s.EveryoneFull ? "Everyone:FullControl" : (string)null
                };
            }));
            var disksJson = JsonConvert.SerializeObject(disks);
            var aclJson = JsonConvert.SerializeObject(acl);
            var shadowsJson = JsonConvert.SerializeObject(shadows);
            var sessionsJson = JsonConvert.SerializeObject(sessions);

            // May return cached results when discovery is not yet due, or zeros when it is
            // disabled.
            var discoveryTuple = RunDiscoveryIfDue(shares);
            // Writes _growthJson directly; its result is not part of the returned snapshot.
            UpdateGrowthSample(shares);

            // CollectedAtUtc is stamped at the end, after all sampling, in round-trip "o" format.
            var snapshot = new Snapshot(
                shares.Count,
                sessionCount,
                riskyCount,
                diskCritical,
                staleCount,
                staleBytes,
                shadowCount,
                discoveryTuple.Item1,
                discoveryTuple.Item2,
                sharesJson,
                disksJson,
                aclJson,
                shadowsJson,
                sessionsJson,
                discoveryTuple.Item3,
                staleFilesJson,
                DateTime.UtcNow.ToString("o"));
            return snapshot;
        }

        /// <summary>
        /// The due time advances before querying, so a failure also waits 20 seconds. The fields
        /// are assigned only after both queries succeed, so an exception keeps all four old values.
        /// </summary>
        private void RefreshPerfIfDue()
        {
            if (DateTime.UtcNow < _nextPerfUtc)
                return;
            _nextPerfUtc = DateTime.UtcNow.AddSeconds(20);
            try
            {
                long readBps = 0, writeBps = 0;
                foreach (ManagementObject mo in Query(
                             "SELECT Name, DiskReadBytesPersec, DiskWriteBytesPersec FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name='_Total'"))
                {
                    try
                    {
                        // Only the _Total row is requested; if no row comes back the rates stay 0,
                        // and if several do the last one wins.
                        readBps = Convert.ToInt64(mo["DiskReadBytesPersec"] ?? 0L);
                        writeBps = Convert.ToInt64(mo["DiskWriteBytesPersec"] ?? 0L);
                    }
                    finally
                    {
                        mo.Dispose();
                    }
                }

                long rx = 0, tx = 0;
                foreach (ManagementObject mo in Query(
                             "SELECT Name, BytesReceivedPersec, BytesSentPersec FROM Win32_PerfFormattedData_Tcpip_NetworkInterface"))
                {
                    try
                    {
                        var name = mo["Name"] != null ? mo["Name"].ToString() : "";
                        if (String.IsNullOrWhiteSpace(name))
                            continue;
                        // Adapters whose names contain these substrings, in any case, are left
                        // out; all others are summed.
                        if (name.IndexOf("Loopback", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("isatap", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Teredo", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;
                        rx += Convert.ToInt64(mo["BytesReceivedPersec"] ?? 0L);
                        tx += Convert.ToInt64(mo["BytesSentPersec"] ?? 0L);
                    }
                    finally
                    {
                        mo.Dispose();
                    }
                }

                // Negative readings are clamped to zero.
                _diskReadBps = Math.Max(0L, readBps);
                _diskWriteBps = Math.Max(0L, writeBps);
                _netReceiveBps = Math.Max(0L, rx);
                _netSendBps = Math.Max(0L, tx);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Samples the first 20 shares plus up to 12 subfolders of each, sharing one 4000-file
        /// budget. A subfolder's files also appear in its parent's shallow total, so rows overlap.
        /// </summary>
        private void UpdateGrowthSample(List<ShareRow> shares)
        {
            var now = DateTime.UtcNow;
            var rows = new Dictionary<string, KeyValuePair<string, long>>(StringComparer.OrdinalIgnoreCase);
            var budget = 4000;
            foreach (var share in shares.Take(20))
            {
                if (budget <= 0)
                    break;
                if (String.IsNullOrWhiteSpace(share.Path) || !Directory.Exists(share.Path))
                    continue;
                try
                {
                    var total = SampleFolderBytesShallow(share.Path, ref budget);
                    rows[share.Path] = new KeyValuePair<string, long>(share.Name, total);
                    // If listing subfolders throws, the outer catch drops the remaining
                    // subfolders, but the share root row is already stored.
                    foreach (var sub in Directory.EnumerateDirectories(share.Path).Take(12))
                    {
                        if (budget <= 0)
                            break;
                        try
                        {
                            var st = SampleFolderBytesShallow(sub, ref budget);
                            rows[sub] = new KeyValuePair<string, long>(share.Name, st);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            // Zero on the first run, when no baseline exists, so the division below is never
            // reached. Later intervals are floored at 0.05 hours: a sample 1 minute after the last
            // is treated as 3 minutes, making the rate 20 times the delta.
            var dtHours = _prevFolderUtc == DateTime.MinValue ? 0.0 :
                Math.Max(0.05, (now - _prevFolderUtc).TotalHours);

            var growthRows = new List<GrowthRow>();
            foreach (var entry in rows)
            {
                long delta = 0, rate = 0;
                long prev;
                if (_prevFolderBytes.TryGetValue(entry.Key, out prev))
                {
                    // Shrinking folders report 0 rather than a negative delta. Example: 600 MB
                    // growth over 30 minutes gives a rate of 1200 MB per hour.
                    delta = Math.Max(0L, entry.Value.Value - prev);
                    rate = (long)(delta / dtHours);
                }
                growthRows.Add(new GrowthRow
                {
                    Path = entry.Key,
                    Share = entry.Value.Key,
                    SizeBytes = entry.Value.Value,
                    DeltaBytes = delta,
                    RateBytesPerHour = rate
                });
            }

            // Keeps the 8 rows with the largest delta, then rate, then size.
            _growthJson = JsonConvert.SerializeObject(growthRows
                .OrderByDescending(delegate(GrowthRow r) { return r.DeltaBytes; })
                .ThenByDescending(delegate(GrowthRow r) { return r.RateBytesPerHour; })
                .ThenByDescending(delegate(GrowthRow r) { return r.SizeBytes; })
                .Take(8)
                .Select(delegate(GrowthRow r)
                {
                    return new
                    {
                        path = r.Path,
                        share = r.Share,
                        sizeBytes = r.SizeBytes,
                        deltaBytes = r.DeltaBytes,
                        rateBytesPerHour = r.RateBytesPerHour
                    };
                })
                .ToList());

            // The baseline is replaced as a whole, so a path not sampled this time has no baseline
            // next time and reports delta 0 then.
            _prevFolderBytes.Clear();
            foreach (var entry in rows)
                _prevFolderBytes[entry.Key] = entry.Value.Value;
            _prevFolderUtc = now;
        }

        /// <summary>
        /// Sums files directly in path plus up to 60 files in each of the first 20 subfolders,
        /// without going deeper. Each visited file costs one budget unit even if its length can't
        /// be read. Example: with budget 3 and five root files, three are summed and the function
        /// returns with budget at -1.
        /// </summary>
        private static long SampleFolderBytesShallow(string path, ref int budget)
        {
            long total = 0;
            if (budget <= 0 || String.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return 0;
            try
            {
                foreach (var file in Directory.EnumerateFiles(path))
                {
                    if (budget-- <= 0)
                        return total;
                    try
                    {
                        total += new FileInfo(file).Length;
                    }
                    catch
                    {
                    }
                }

                // Only the first 20 subfolders are read, and the loop stops early once the shared
                // budget is spent.
                foreach (var child in Directory.EnumerateDirectories(path).Take(20))
                {
                    if (budget <= 0)
                        break;
                    try
                    {
                        foreach (var file in Directory.EnumerateFiles(child).Take(60))
                        {
                            if (budget-- <= 0)
                                return total;
                            try
                            {
                                total += new FileInfo(file).Length;
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return total;
        }

        /// <summary>
        /// When disabled, it clears the cache and returns zeros and "[]" on every call. When not
        /// due, it returns the cached values. When due, it samples, and on failure keeps the old
        /// values but still waits a full interval.
        /// </summary>
        private Tuple<int, int, string> RunDiscoveryIfDue(List<ShareRow> shares)
        {
            if (!FileServerAgentConfig.DiscoveryEnabled)
            {
                _lastPii = 0;
                _lastDlp = 0;
                _lastDiscoveryJson = "[]";
                return Tuple.Create(_lastPii, _lastDlp, _lastDiscoveryJson);
            }

            if (DateTime.UtcNow < _nextDiscoveryUtc)
                return Tuple.Create(_lastPii, _lastDlp, _lastDiscoveryJson);

            try
            {
                // The hints are lazy and are only enumerated inside Sample.
                var hints = shares.Select(delegate(ShareRow s)
                {
                    return new FileServerDiscoverySampler.ShareHint(s.Name, s.Path, s.EveryoneFull);
                });
                var result = FileServerDiscoverySampler.Sample(
                    hints,
                    FileServerAgentConfig.DiscoveryMaxFiles,
                    FileServerAgentConfig.DiscoveryContentPeek,
                    FileServerAgentConfig.DiscoveryThrottleMs);
                _lastPii = result.PiiCount;
                _lastDlp = result.DlpCount;
                _lastDiscoveryJson = result.Json;
            }
            catch
            {
            }

            // Set after sampling, so the interval runs from when sampling ends.
            _nextDiscoveryUtc = DateTime.UtcNow.AddMinutes(FileServerAgentConfig.DiscoveryIntervalMinutes);
            return Tuple.Create(_lastPii, _lastDlp, _lastDiscoveryJson);
        }

        /// <summary>
        /// One stale file found during the walk, kept until BuildStaleFilesJson picks samples and
        /// folder totals from it.
        /// </summary>
        private sealed class StaleHit
        {
            public StaleHit(string share, string path, long sizeBytes, DateTime lastWriteUtc)
            {
                Share = share;
                Path = path;
                SizeBytes = sizeBytes;
                LastWriteUtc = lastWriteUtc;
            }

            public string Share { get; }
            public string Path { get; }
            public long SizeBytes { get; }
            public DateTime LastWriteUtc { get; }
        }

        /// <summary>
        /// Reads root files plus up to 80 files in each of the first 40 subfolders, without going
        /// deeper. A return on an empty budget ends this share's walk, and the exhausted budget
        /// makes every later call return at once.
        /// </summary>
        private static void SampleStale(
            string shareName,
            string root,
            DateTime cutoffUtc,
            ref int count,
            ref long bytes,
            ref int budget,
            List<StaleHit> hits)
        {
            if (budget <= 0 || String.IsNullOrWhiteSpace(root))
                return;
            if (!Directory.Exists(root))
                return;
            try
            {
                foreach (var file in Directory.EnumerateFiles(root))
                {
                    // Post-decrement check: with budget 1 this file is examined and the budget
                    // drops to 0, so the next file ends the walk.
                    if (budget-- <= 0)
                        return;
                    TryCountStale(shareName, file, cutoffUtc, ref count, ref bytes, hits);
                }

                foreach (var sub in Directory.EnumerateDirectories(root).Take(40))
                {
                    if (budget <= 0)
                        return;
                    try
                    {
                        foreach (var file in Directory.EnumerateFiles(sub).Take(MaxStaleFolderSamples))
                        {
                            if (budget-- <= 0)
                                return;
                            TryCountStale(shareName, file, cutoffUtc, ref count, ref bytes, hits);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Files that can't be read are skipped silently. Every stale file adds to count and bytes
        /// and is appended to hits; the size cap is applied later.
        /// </summary>
        private static void TryCountStale(string shareName, string path, DateTime cutoffUtc, ref int count, ref long bytes, List<StaleHit> hits)
        {
            try
            {
                var fi = new FileInfo(path);
                if (fi.LastWriteTimeUtc >= cutoffUtc)
                    return;
                count++;
                bytes += fi.Length;
                hits.Add(new StaleHit(shareName, fi.FullName, fi.Length, fi.LastWriteTimeUtc));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds two views from all hits: the 300 largest files, and up to 80 folders totalled
        /// from every hit, not only the top 300. They are merged and sorted by size. Example: stale
        /// files of 10, 20 and 30 in one folder give a folder row of 60 with fileCount 3, followed
        /// by 30, 20 and 10.
        /// </summary>
        private static string BuildStaleFilesJson(List<StaleHit> hits)
        {
            if (hits.Count == 0)
                return "[]";
            var samples = hits
                .OrderByDescending(delegate(StaleHit h) { return h.SizeBytes; })
                .Take(MaxStaleFileSamples)
                .Select(delegate(StaleHit h)
                {
                    return new
                    {
                        share = h.Share,
                        path = h.Path,
                        sizeBytes = h.SizeBytes,
                        lastWriteUtc = h.LastWriteUtc.ToString("o"),
                        entryType = "file",
                        fileCount = (int?)null
                    };
                });
            var folders = hits
                .GroupBy(delegate(StaleHit h)
                {
                    try
                    {
                        // GetDirectoryName returns null for a root path, and then the file path
                        // itself becomes the group key.
                        return Path.GetDirectoryName(h.Path) ?? h.Path;
                    }
                    catch
                    {
                        return h.Path;
                    }
                }, StringComparer.OrdinalIgnoreCase)
                .Select(delegate(IGrouping<string, StaleHit> g)
                {
                    // Share comes from the first hit in the group; lastWriteUtc is the oldest
                    // write in the folder.
                    return new
                    {
                        share = g.First().Share,
                        path = g.Key,
                        sizeBytes = g.Sum(delegate(StaleHit x) { return x.SizeBytes; }),
                        lastWriteUtc = g.Min(delegate(StaleHit x) { return x.LastWriteUtc; }).ToString("o"),
                        entryType = "folder",
                        fileCount = (int?)g.Count()
                    };
                })
                .OrderByDescending(x => x.sizeBytes)
                .Take(MaxStaleFolderSamples);
            var merged = folders
                .Concat(samples)
                .OrderByDescending(x => x.sizeBytes)
                .ToList();
            return JsonConvert.SerializeObject(merged);
        }

        /// <summary>
        /// Lists explicit and inherited rules with account names, stopping at 40. On an exception
        /// it returns whatever entries were added before it, often none.
        /// </summary>
        private static List<object> ListAclEntries(string path)
        {
            var list = new List<object>();
            if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return list;
            try
            {
                var di = new DirectoryInfo(path);
                var acl = di.GetAccessControl(AccessControlSections.Access);
                foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    if (list.Count >= 40)
                        break;
                    list.Add(new
                    {
                        who = rule.IdentityReference != null ? rule.IdentityReference.Value : "?",
                        rights = rule.FileSystemRights.ToString(),
                        controlType = rule.AccessControlType.ToString(),
                        inherited = rule.IsInherited
                    });
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// True when an Allow rule for either SID holds every FullControl bit, or when the Everyone
        /// SID holds every Modify bit. Modify granted to the other SID alone returns false, and
        /// Deny rules are skipped rather than weighed against Allow rules.
        /// </summary>
        private static bool IsEveryoneFullControl(string path)
        {
            if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return false;
            try
            {
                var di = new DirectoryInfo(path);
                var acl = di.GetAccessControl(AccessControlSections.Access);
                foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (rule.AccessControlType != AccessControlType.Allow)
                        continue;
                    var sid = rule.IdentityReference as SecurityIdentifier;
                    if (sid == null || !(sid.Equals(EveryoneSid) || sid.Equals(AuthenticatedUsersSid)))
                        continue;
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                        return true;
                    if ((rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify && sid.Equals(EveryoneSid))
                        return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Loads every result into a list before the searcher and collection are disposed; each
        /// returned object must be disposed by the caller. WMI exceptions reach the caller.
        /// </summary>
        internal static IEnumerable<ManagementObject> Query(string wql)
        {
            var list = new List<ManagementObject>();
            using (var searcher = new ManagementObjectSearcher(wql))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                    list.Add(mo);
            }
            return list;
        }

        /// <summary>
        /// EveryoneFull is computed once when the share is enumerated and reused everywhere
        /// afterwards.
        /// </summary>
        private sealed class ShareRow
        {
            public ShareRow(string name, string path, bool everyoneFull)
            {
                Name = name;
                Path = path;
                EveryoneFull = everyoneFull;
            }

            public string Name { get; }
            public string Path { get; }
            public bool EveryoneFull { get; }
        }

        /// <summary>
        /// Immutable, so ApplyTo can read one instance while the worker builds the next.
        /// </summary>
        private sealed class Snapshot
        {
            /// <summary>
            /// Starting value for _last: zero counts, "[]" for every JSON field and an empty
            /// timestamp.
            /// </summary>
            public static readonly Snapshot Empty = new Snapshot(
                0, 0, 0, 0, 0, 0L, 0, 0, 0,
                "[]", "[]", "[]", "[]", "[]", "[]", "[]", "");

            public Snapshot(
                int shareCount,
                int sessionCount,
                int riskyCount,
                int diskCriticalCount,
                int staleFileCount,
                long staleBytes,
                int shadowCount,
                int piiHitCount,
                int dlpHitCount,
                string sharesJson,
                string disksJson,
                string aclJson,
                string shadowsJson,
                string sessionsJson,
                string discoveryJson,
                string staleFilesJson,
                string collectedAtUtc)
            {
                ShareCount = shareCount;
                SessionCount = sessionCount;
                RiskyCount = riskyCount;
                DiskCriticalCount = diskCriticalCount;
                StaleFileCount = staleFileCount;
                StaleBytes = staleBytes;
                ShadowCount = shadowCount;
                PiiHitCount = piiHitCount;
                DlpHitCount = dlpHitCount;
                SharesJson = sharesJson;
                DisksJson = disksJson;
                AclJson = aclJson;
                ShadowsJson = shadowsJson;
                SessionsJson = sessionsJson;
                DiscoveryJson = discoveryJson;
                StaleFilesJson = staleFilesJson;
                CollectedAtUtc = collectedAtUtc;
            }

            public int ShareCount { get; }
            public int SessionCount { get; }
            public int RiskyCount { get; }
            public int DiskCriticalCount { get; }
            public int StaleFileCount { get; }
            public long StaleBytes { get; }
            public int ShadowCount { get; }
            public int PiiHitCount { get; }
            public int DlpHitCount { get; }
            public string SharesJson { get; }
            public string DisksJson { get; }
            public string AclJson { get; }
            public string ShadowsJson { get; }
            public string SessionsJson { get; }
            public string DiscoveryJson { get; }
            public string StaleFilesJson { get; }
            public string CollectedAtUtc { get; }
        }
    }
}
