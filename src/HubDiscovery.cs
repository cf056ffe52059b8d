/*
 * Locates the agent's hub service by trying two search paths in turn, and confirms every candidate
 * over HTTP before accepting it. DiscoverAsync first broadcasts a UDP probe and listens briefly
 * for a JSON beacon. If no reply verifies, it searches Active Directory for a service connection
 * point, and then for a computer object whose info attribute names the hub. Every candidate URL
 * from either path must pass IsPanelHubAsync with the expected product name. A verified result
 * stays in static state until InvalidateCache clears it, and a round that finds nothing blocks new
 * rounds for two minutes.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BelbeRio.Agent.Legacy
{
    internal static class HubDiscovery
    {
        /// <summary>
        /// Destination port for every probe target built by BuildBroadcastTargets.
        /// </summary>
        public const int LanDiscoveryPort = 5082;
        /// <summary>
        /// Sent as the UTF-8 probe payload; any received datagram starting with it is treated as
        /// the probe itself echoed back and skipped.
        /// </summary>
        public const string ProbeMagic = "KD_DISCOVER_V1";
        /// <summary>
        /// Compared ordinally against both the health endpoint's product and a beacon's product, so
        /// case and spacing must match exactly.
        /// </summary>
        public const string ExpectedProduct = "AD Management Controller";
        /// <summary>
        /// The SCP search accepts an object matching either this keywords value or the common name
        /// below.
        /// </summary>
        public const string AdScpKeyword = "belberio-agent-hub";
        public const string AdScpCommonName = "BelbeRioAgentHub";
        /// <summary>
        /// Marks a hub URL line inside a computer's info attribute; it is matched
        /// case-insensitively when parsing and is also used as the start of an LDAP substring
        /// filter.
        /// </summary>
        public const string AdComputerInfoPrefix = "KD_HUB=";

        /// <summary>
        /// Shape of a beacon reply parsed from JSON; a missing Product is accepted, but a missing
        /// HubBaseUrl drops the reply.
        /// </summary>
        private sealed class LanBeacon
        {
            public int V { get; set; }
            public string Product { get; set; }
            public string HubBaseUrl { get; set; }
            public string EnrollmentToken { get; set; }
        }

        /// <summary>
        /// Only the product field of the health response is read; other JSON fields are ignored by
        /// the deserializer.
        /// </summary>
        private sealed class HubHealth
        {
            public string Product { get; set; }
        }

        /// <summary>
        /// Last verified result; once it holds a URL, DiscoverAsync returns it without any network
        /// work until InvalidateCache runs.
        /// </summary>
        private static HubDiscoveryResult _cached;
        /// <summary>
        /// Earliest time another discovery round may start; MinValue allows one immediately.
        /// </summary>
        private static DateTime _nextAttemptUtc = DateTime.MinValue;

        /// <summary>
        /// Returns the cached result, null while backing off, or else the first verified result of
        /// the UDP path followed by the AD path.
        /// </summary>
        public static async Task<HubDiscoveryResult> DiscoverAsync(CancellationToken ct)
        {
            if (_cached != null && !string.IsNullOrWhiteSpace(_cached.HubBaseUrl))
                return _cached;
            if (DateTime.UtcNow < _nextAttemptUtc)
                return null;
            // The back-off is armed before searching, so after a round that finds nothing, calls
            // in the next two minutes return null straight away.
            _nextAttemptUtc = DateTime.UtcNow.AddMinutes(2);

            var lan = await DiscoverLanUdpAsync(ct).ConfigureAwait(false);
            if (lan != null)
            {
                _cached = lan;
                return lan;
            }
            // Reached only when no broadcast reply verified.
            var ad = await DiscoverAdScpAsync(ct).ConfigureAwait(false);
            if (ad != null)
            {
                _cached = ad;
                return ad;
            }
            return null;
        }

        /// <summary>
        /// Clears both the cache and the back-off, so the next DiscoverAsync call searches at once.
        /// </summary>
        public static void InvalidateCache()
        {
            _cached = null;
            _nextAttemptUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Requests the health endpoint with a three-second timeout and returns true only for a
        /// success status whose JSON product equals ExpectedProduct. Any exception, including a
        /// malformed URL, a timeout, an unparsable body or cancellation, yields false instead of
        /// propagating.
        /// </summary>
        public static async Task<bool> IsPanelHubAsync(string baseUrl, CancellationToken ct)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                {
                    // Trailing slashes are trimmed so a base URL ending in '/' does not produce a
                    // double slash before the path.
                    var r = await client.GetAsync(baseUrl.TrimEnd('/') + "/api/v1/health", ct).ConfigureAwait(false);
                    if (!r.IsSuccessStatusCode)
                        return false;
                    var health = JsonConvert.DeserializeObject<HubHealth>(await r.Content.ReadAsStringAsync().ConfigureAwait(false));
                    return health != null
                        && string.Equals(health.Product, ExpectedProduct, StringComparison.Ordinal);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches the current domain's directory and returns the first candidate that verifies.
        /// It returns null when nothing is found, when the request is cancelled, or when any
        /// directory call throws.
        /// </summary>
        private static async Task<HubDiscoveryResult> DiscoverAdScpAsync(CancellationToken ct)
        {
            try
            {
                // Hands the caller a pending task before the blocking directory calls start.
                await Task.Yield();
                if (ct.IsCancellationRequested)
                    return null;

                string domain = null;
                try
                {
                    // The DNS domain is used only to qualify bare host names in AddHostCandidates.
                    domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                catch
                {
                    // Without a domain name only the bare host candidates are tried
                }

                using (var rootDse = new DirectoryEntry("LDAP://RootDSE"))
                {
                    // Reading RootDSE gives the domain's naming context; without it there is no
                    // base to search from.
                    var namingContext = rootDse.Properties["defaultNamingContext"] != null
                        ? rootDse.Properties["defaultNamingContext"].Value as string
                        : null;
                    if (string.IsNullOrWhiteSpace(namingContext))
                        return null;

                    using (var searchRoot = new DirectoryEntry("LDAP://" + namingContext))
                    {
                        using (var searcher = new DirectorySearcher(searchRoot))
                        {
                            // Matches service connection points by either the fixed common name or
                            // the keyword, across the whole domain subtree.
                            searcher.Filter = "(&(objectClass=serviceConnectionPoint)"
                                + "(|(cn=" + AdScpCommonName + ")(keywords=" + AdScpKeyword + ")))";
                            searcher.SearchScope = SearchScope.Subtree;
                            // Setting a page size makes the search paged, so results arrive in
                            // batches of 20 rather than being cut off at the server's size limit.
                            searcher.PageSize = 20;
                            searcher.PropertiesToLoad.Add("serviceBindingInformation");
                            searcher.PropertiesToLoad.Add("dnsHostName");
                            searcher.PropertiesToLoad.Add("distinguishedName");

                            using (var hits = searcher.FindAll())
                            foreach (SearchResult hit in hits)
                            {
                                if (ct.IsCancellationRequested)
                                    break;

                                // All candidates from one hit are tried before the next hit, and
                                // the first verified URL ends the whole search.
                                var candidates = CollectScpCandidates(hit, domain);
                                var verified = await TryCandidatesAsync(candidates, ct).ConfigureAwait(false);
                                if (verified != null)
                                    return verified;
                            }
                        }

                        // Fallback: KD_HUB=<url> on the Hub computer object's info attribute.
                        using (var searcher = new DirectorySearcher(searchRoot))
                        {
                            // The trailing wildcard selects computers whose info value begins with
                            // the prefix.
                            searcher.Filter = "(&(objectCategory=computer)(info=" + AdComputerInfoPrefix + "*))";
                            searcher.SearchScope = SearchScope.Subtree;
                            searcher.PageSize = 20;
                            searcher.PropertiesToLoad.Add("info");
                            searcher.PropertiesToLoad.Add("dNSHostName");
                            searcher.PropertiesToLoad.Add("name");

                            using (var hits = searcher.FindAll())
                            foreach (SearchResult hit in hits)
                            {
                                if (ct.IsCancellationRequested)
                                    break;

                                var candidates = new List<string>();
                                if (hit.Properties.Contains("info") && hit.Properties["info"].Count > 0)
                                {
                                    var info = hit.Properties["info"][0] as string ?? "";
                                    // Carriage returns are removed so CRLF and LF breaks both
                                    // split. For a line "KD_HUB=<url>/", the text after the
                                    // prefix, trimmed and without trailing slashes, becomes a
                                    // candidate.
                                    foreach (var line in info.Replace("\r", "").Split('\n'))
                                    {
                                        var t = line.Trim();
                                        if (t.StartsWith(AdComputerInfoPrefix, StringComparison.OrdinalIgnoreCase))
                                        {
                                            var url = t.Substring(AdComputerInfoPrefix.Length).Trim().TrimEnd('/');
                                            if (url.Length > 0)
                                                candidates.Add(url);
                                        }
                                    }
                                }
                                // Host-name guesses are added after explicit info URLs, so those
                                // URLs are probed first, and dNSHostName comes before the short
                                // name.
                                AddHostCandidates(candidates,
                                    hit.Properties.Contains("dNSHostName") && hit.Properties["dNSHostName"].Count > 0
                                        ? hit.Properties["dNSHostName"][0] as string : null,
                                    domain);
                                AddHostCandidates(candidates,
                                    hit.Properties.Contains("name") && hit.Properties["name"].Count > 0
                                        ? hit.Properties["name"][0] as string : null,
                                    domain);
                                var verified = await TryCandidatesAsync(candidates, ct).ConfigureAwait(false);
                                if (verified != null)
                                    return verified;
                            }
                        }
                    }
                }
            }
            catch
            {
                // AD SCP lookup is opportunistic — any directory failure falls through ordinarily
            }
            return null;
        }

        private static async Task<HubDiscoveryResult> TryCandidatesAsync(
            IEnumerable<string> candidates, CancellationToken ct)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var url in candidates)
            {
                if (string.IsNullOrWhiteSpace(url) || !seen.Add(url))
                    continue;
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (await IsPanelHubAsync(url, ct).ConfigureAwait(false))
                    return new HubDiscoveryResult { HubBaseUrl = url };
            }
            return null;
        }

        /// <summary>
        /// Builds URL candidates for one SCP: every non-blank serviceBindingInformation value
        /// first, then guesses from dnsHostName. Only when both yield nothing does it guess from
        /// the DN's second component.
        /// </summary>
        private static List<string> CollectScpCandidates(SearchResult hit, string domain)
        {
            var candidates = new List<string>();
            if (hit.Properties.Contains("serviceBindingInformation"))
            {
                foreach (var raw in hit.Properties["serviceBindingInformation"])
                {
                    var s = raw as string;
                    if (string.IsNullOrWhiteSpace(s))
                        continue;
                    candidates.Add(s.Trim().TrimEnd('/'));
                }
            }
            if (hit.Properties.Contains("dnsHostName") && hit.Properties["dnsHostName"].Count > 0)
                AddHostCandidates(candidates, hit.Properties["dnsHostName"][0] as string, domain);
            if (candidates.Count == 0
                && hit.Properties.Contains("distinguishedName")
                && hit.Properties["distinguishedName"].Count > 0)
            {
                var dn = hit.Properties["distinguishedName"][0] as string;
                AddHostCandidates(candidates, ParentCnFromDn(dn), domain);
            }
            return candidates;
        }

        /// <summary>
        /// Adds a guessed URL on port 5080 after trimming trailing dots from the host. If the name
        /// has no dot and a domain is known, a second candidate with the domain appended follows.
        /// For example, "hub01" with domain "corp.local" gives two candidates, while an
        /// already-dotted name gives one.
        /// </summary>
        private static void AddHostCandidates(List<string> candidates, string host, string domain)
        {
            if (string.IsNullOrWhiteSpace(host))
                return;
            host = host.Trim().TrimEnd('.');
            candidates.Add("http://" + host + ":5080");
            if (!string.IsNullOrWhiteSpace(domain) && host.IndexOf('.') < 0)
                candidates.Add("http://" + host + "." + domain.Trim().Trim('.') + ":5080");
        }

        /// <summary>
        /// Returns the value of the second comma-separated component when it begins with CN=. For
        /// example, "CN=BelbeRioAgentHub,CN=SRV01,OU=Servers,DC=corp,DC=local" yields "SRV01". A
        /// one-component DN, or a second part without CN=, gives null.
        /// </summary>
        private static string ParentCnFromDn(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn))
                return null;
            var parts = dn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return null;
            var serviceCn = parts[1].Trim();
            if (!serviceCn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return null;
            return serviceCn.Substring(3);
        }

        /// <summary>
        /// Broadcasts the probe to every target, then reads replies for about 2.5 seconds. The
        /// first reply that parses as a beacon, has a URL, names no other product and passes the
        /// health check is returned with its enrollment token. Any other failure yields null, which
        /// lets the AD path run.
        /// </summary>
        private static async Task<HubDiscoveryResult> DiscoverLanUdpAsync(CancellationToken ct)
        {
            try
            {
                using (var udp = new UdpClient())
                {
                    udp.EnableBroadcast = true;
                    udp.Client.ReceiveTimeout = 2500;
                    udp.Client.SendTimeout = 2500;

                    var probe = Encoding.UTF8.GetBytes(ProbeMagic);
                    foreach (var target in BuildBroadcastTargets())
                    {
                        // Sending binds the client to a local port, and the same socket reads
                        // replies below; a failed send to one target does not stop the rest.
                        try { await udp.SendAsync(probe, probe.Length, target).ConfigureAwait(false); }
                        catch { /* per-interface, continue */ }
                    }

                    var deadline = DateTime.UtcNow.AddSeconds(2.5);
                    while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                    {
                        var remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (remaining <= 0)
                            break;
                        // The timeout follows the remaining budget but never drops below 200 ms,
                        // so the last wait can run slightly past the deadline.
                        udp.Client.ReceiveTimeout = Math.Max(200, remaining);

                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data;
                        try
                        {
                            // The blocking Receive runs on the thread pool, and a timeout surfaces
                            // as a SocketException that returns null. The token only stops the
                            // work from starting; it cannot interrupt a Receive that is already
                            // waiting.
                            data = await Task.Run(() =>
                            {
                                try { return udp.Receive(ref remote); }
                                catch (SocketException) { return null; }
                            }, ct).ConfigureAwait(false);
                        }
                        catch
                        {
                            break;
                        }
                        // A timeout or an empty datagram ends listening altogether rather than
                        // waiting for further replies.
                        if (data == null || data.Length == 0)
                            break;

                        string text = Encoding.UTF8.GetString(data).Trim();
                        if (text.StartsWith(ProbeMagic, StringComparison.Ordinal))
                            continue; // our own broadcast reflected back

                        LanBeacon beacon;
                        try { beacon = JsonConvert.DeserializeObject<LanBeacon>(text); }
                        catch { continue; }
                        if (beacon == null || string.IsNullOrWhiteSpace(beacon.HubBaseUrl))
                            continue;
                        // A beacon that omits Product is still accepted, and the health check
                        // below decides.
                        if (!string.IsNullOrWhiteSpace(beacon.Product)
                            && !string.Equals(beacon.Product, ExpectedProduct, StringComparison.Ordinal))
                            continue;

                        var hubBaseUrl = beacon.HubBaseUrl.Trim().TrimEnd('/');
                        if (!await IsPanelHubAsync(hubBaseUrl, ct).ConfigureAwait(false))
                            continue;

                        return new HubDiscoveryResult
                        {
                            HubBaseUrl = hubBaseUrl,
                            EnrollmentToken = string.IsNullOrWhiteSpace(beacon.EnrollmentToken)
                                ? null : beacon.EnrollmentToken.Trim()
                        };
                    }
                }
            }
            catch
            {
                // UDP path opportunistic — directory/SCP path may still find the Hub
            }
            return null;
        }

        /// <summary>
        /// Starts with the limited broadcast address, then adds a directed broadcast for each IPv4
        /// address on every interface that is up and is neither loopback nor tunnel.
        /// </summary>
        private static List<IPEndPoint> BuildBroadcastTargets()
        {
            var targets = new List<IPEndPoint>
            {
                new IPEndPoint(IPAddress.Broadcast, LanDiscoveryPort)
            };
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up)
                        continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;
                    foreach (var unicast in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;
                        if (IPAddress.IsLoopback(unicast.Address))
                            continue;
                        var mask = unicast.IPv4Mask;
                        if (mask == null)
                            continue;
                        var addr = unicast.Address.GetAddressBytes();
                        var maskBytes = mask.GetAddressBytes();
                        var bcast = new byte[4];
                        // Setting every host bit to one gives the subnet broadcast. With mask
                        // bytes 255,255,255,0, the first three address bytes are kept, and the
                        // last becomes 255 because any byte OR'd with 255 is 255.
                        for (int i = 0; i < 4; i++)
                            bcast[i] = (byte)(addr[i] | ~maskBytes[i]);
                        targets.Add(new IPEndPoint(new IPAddress(bcast), LanDiscoveryPort));
                    }
                }
            }
            catch
            {
                // Enumeration failure → fall back to limited broadcast only
            }
            return targets;
        }
    }
}
