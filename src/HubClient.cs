using System;
using System.Collections.Generic;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace BelbeRio.Agent.Legacy
{
    internal sealed class HubDiscoveryResult
    {
        public string HubBaseUrl { get; set; }
        public string EnrollmentToken { get; set; }
    }

    internal sealed class EnrollRequest
    {
        public string EnrollmentToken { get; set; }
        public string Hostname { get; set; }
        public string MachineGuid { get; set; }
        public string AgentVersion { get; set; }
        public string OsDescription { get; set; }
        public bool IsDomainController { get; set; }
        public string DomainName { get; set; }
        public string IpAddress { get; set; }
    }

    internal sealed class EnrollResponse
    {
        public bool Success { get; set; }
        public string AgentId { get; set; }
        public string DeviceToken { get; set; }
        public int HeartbeatIntervalSeconds { get; set; }
        public string Error { get; set; }
    }

    internal sealed class HeartbeatRequest
    {
        public string AgentVersion { get; set; }
        public string OsDescription { get; set; }
        public bool IsDomainController { get; set; }
        public string DomainName { get; set; }
        public string IpAddress { get; set; }
        public bool SpoolerRunning { get; set; }
        public Dictionary<string, string> Metrics { get; set; }
        public Dictionary<string, string> Inventory { get; set; }
    }

    internal sealed class HeartbeatResponse
    {
        public bool Success { get; set; }
        public int HeartbeatIntervalSeconds { get; set; }
        public Dictionary<string, string> Config { get; set; }
        public List<HubJob> Jobs { get; set; }
    }

    internal sealed class HubJob
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string PayloadJson { get; set; }
    }

    internal sealed class HubClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// A refusal or a failed connection comes back as Success false with the reason in Error;
        /// only a cancellation throws.
        /// </summary>
        public async Task<EnrollResponse> EnrollAsync(string hubUrl, EnrollRequest req, bool autoEnroll, CancellationToken ct)
        {
            try
            {
                var path = autoEnroll ? "/api/v1/agents/auto-enroll" : "/api/v1/agents/enroll";
                using (var r = await PostAsync(hubUrl + path, null, req, ct).ConfigureAwait(false))
                {
                    EnrollResponse resp = null;
                    try { resp = JsonConvert.DeserializeObject<EnrollResponse>(await r.Content.ReadAsStringAsync().ConfigureAwait(false)); }
                    catch { }
                    if (r.IsSuccessStatusCode && resp != null)
                        return resp;
                    return new EnrollResponse
                    {
                        Error = string.IsNullOrWhiteSpace(resp?.Error) ? "HTTP " + (int)r.StatusCode : resp.Error
                    };
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                return new EnrollResponse { Error = ex.Message };
            }
        }

        /// <summary>Null when the call fails or the hub refuses it.</summary>
        public async Task<HeartbeatResponse> HeartbeatAsync(string hubUrl, string agentId, string deviceToken, HeartbeatRequest req, CancellationToken ct)
        {
            try
            {
                using (var r = await PostAsync(hubUrl + "/api/v1/agents/" + agentId + "/heartbeat", deviceToken, req, ct).ConfigureAwait(false))
                {
                    if (!r.IsSuccessStatusCode)
                        return null;
                    return JsonConvert.DeserializeObject<HeartbeatResponse>(await r.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return null;
            }
        }

        public Task<bool> CompleteJobAsync(string hubUrl, string agentId, string deviceToken, string jobId, bool success, string message, CancellationToken ct, string postureJson = null)
        {
            return TryPostAsync(hubUrl + "/api/v1/agents/" + agentId + "/jobs/" + Uri.EscapeDataString(jobId) + "/complete", deviceToken,
                new { Success = success, Message = message, PostureJson = postureJson }, ct);
        }

        public Task<bool> PostEventsAsync(string hubUrl, string agentId, string deviceToken, List<SecurityEventDto> events, CancellationToken ct)
        {
            return TryPostAsync(hubUrl + "/api/v1/agents/" + agentId + "/events", deviceToken, events, ct);
        }

        /// <summary>True on a 2xx answer; never throws.</summary>
        private static async Task<bool> TryPostAsync(string url, string deviceToken, object body, CancellationToken ct)
        {
            try
            {
                using (var r = await PostAsync(url, deviceToken, body, ct).ConfigureAwait(false))
                    return r.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        private static Task<HttpResponseMessage> PostAsync(string url, string deviceToken, object body, CancellationToken ct)
        {
            var msg = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            if (deviceToken != null)
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
            return Http.SendAsync(msg, ct);
        }
    }

    internal static class HostFacts
    {
        public static string Hostname
        {
            get { return Environment.MachineName; }
        }

        public static string OsDescription
        {
            get { return Environment.OSVersion.VersionString; }
        }

        /// <summary>DomainRole 4 and 5 are the backup and primary domain controllers.</summary>
        public static bool IsDomainController
        {
            get
            {
                bool dc = false;
                EndpointCollectorLegacy.Read("SELECT DomainRole FROM Win32_ComputerSystem", delegate(ManagementObject mo)
                {
                    var role = Convert.ToInt32(mo["DomainRole"] ?? 0);
                    dc |= role == 4 || role == 5;
                });
                return dc;
            }
        }

        public static string DomainName
        {
            get
            {
                try { return IPGlobalProperties.GetIPGlobalProperties().DomainName; }
                catch { return ""; }
            }
        }

        /// <summary>The first up, non-loopback IPv4 unicast address; "" when none.</summary>
        public static string PrimaryIp
        {
            get
            {
                try
                {
                    foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                            continue;
                        foreach (var unicast in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(unicast.Address))
                                return unicast.Address.ToString();
                        }
                    }
                }
                catch
                {
                }
                return "";
            }
        }

        public static string MachineGuid
        {
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        return key != null ? key.GetValue("MachineGuid") as string : null;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
