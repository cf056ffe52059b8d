// Stand-in for the hub ("AD Management Controller"), the server that the agent enrolls with and
// reports to. It is not the hub: it answers the agent's calls plainly and writes what agents send
// into the --out folder, so that a run can be read afterwards.
//   --prefix URL    HTTP prefix (default http://127.0.0.1:5080/)
//   --token T       the only token that enroll accepts
//   --auto-enroll   tokenless enrollment succeeds
//   --interval N    heartbeat interval handed out (default 30)
//   --config FILE   JSON object of string settings sent with each heartbeat, read afresh
//   --jobs DIR      each *.json ({"type": ..., "payloadJson": ...}) is handed out once, then moved aside
//   --beacon        answers "KD_DISCOVER_V1" on UDP 5082 with the hub's URL and token
//   --out DIR       enrollments, last heartbeat of each agent, job completions, events
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelbeRio.HubStandIn
{
    internal static class Program
    {
        private static readonly Dictionary<string, string> Agents = new Dictionary<string, string>();
        private static string _prefix = "http://127.0.0.1:5080/";
        private static string _token;
        private static bool _autoEnroll;
        private static int _interval = 30;
        private static string _config;
        private static string _jobs;
        private static string _out;

        private static int Main(string[] args)
        {
            bool beacon = false;
            for (int i = 0; i < args.Length; i++)
            {
                Func<string> next = () => ++i < args.Length ? args[i] : "";
                switch (args[i])
                {
                    case "--prefix": _prefix = next(); break;
                    case "--token": _token = next(); break;
                    case "--auto-enroll": _autoEnroll = true; break;
                    case "--interval": _interval = int.Parse(next()); break;
                    case "--config": _config = next(); break;
                    case "--jobs": _jobs = next(); break;
                    case "--beacon": beacon = true; break;
                    case "--out": _out = next(); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            if (_out != null)
                Directory.CreateDirectory(_out);
            var listener = new HttpListener();
            listener.Prefixes.Add(_prefix);
            listener.Start();
            if (beacon)
                new Thread(AnswerBeacons) { IsBackground = true }.Start();
            Console.WriteLine("hub stand-in on " + _prefix);
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    // The agent may have gone away in the middle of the answer.
                    Console.WriteLine("error: " + ex.Message);
                    ctx.Response.Abort();
                }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Console.WriteLine(ctx.Request.HttpMethod + " " + path);

            if (path == "/api/v1/health")
            {
                Reply(ctx, 200, new { product = "AD Management Controller" });
                return;
            }
            if (path == "/api/v1/agents/enroll" || path == "/api/v1/agents/auto-enroll")
            {
                var req = JObject.Parse(body);
                bool ok = path.EndsWith("auto-enroll")
                    ? _autoEnroll
                    : !string.IsNullOrEmpty(_token) && Field(req, "EnrollmentToken") == _token;
                if (!ok)
                {
                    Reply(ctx, 401, new { success = false, error = "enrollment refused" });
                    return;
                }
                var id = Guid.NewGuid().ToString("N");
                lock (Agents)
                    Agents[id] = Guid.NewGuid().ToString("N");
                Append("enrollments.jsonl", new JObject { ["agentId"] = id, ["path"] = path, ["request"] = req });
                Reply(ctx, 200, new { success = true, agentId = id, deviceToken = Agents[id], heartbeatIntervalSeconds = _interval });
                return;
            }

            var m = Regex.Match(path, "^/api/v1/agents/([^/]+)/(heartbeat|events|jobs/([^/]+)/complete)$");
            if (!m.Success)
            {
                Reply(ctx, 404, new { success = false, error = "not found" });
                return;
            }
            var agentId = m.Groups[1].Value;
            string token;
            lock (Agents)
                Agents.TryGetValue(agentId, out token);
            if (token == null || ctx.Request.Headers["Authorization"] != "Bearer " + token)
            {
                Reply(ctx, 401, new { success = false, error = "unknown agent or token" });
                return;
            }
            if (m.Groups[2].Value == "heartbeat")
            {
                Write("heartbeat-" + agentId + ".json", body);
                var config = _config != null && File.Exists(_config)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_config))
                    : null;
                Reply(ctx, 200, new { success = true, heartbeatIntervalSeconds = _interval, config, jobs = TakeJobs() });
            }
            else if (m.Groups[2].Value == "events")
            {
                foreach (var e in JArray.Parse(body))
                    Append("events.jsonl", e);
                Reply(ctx, 200, new { success = true });
            }
            else
            {
                Write("complete-" + Uri.UnescapeDataString(m.Groups[3].Value) + ".json", body);
                Reply(ctx, 200, new { success = true });
            }
        }

        private static List<object> TakeJobs()
        {
            var jobs = new List<object>();
            if (_jobs == null || !Directory.Exists(_jobs))
                return jobs;
            foreach (var file in Directory.GetFiles(_jobs, "*.json"))
            {
                var job = JObject.Parse(File.ReadAllText(file));
                File.Move(file, file + ".handed");
                jobs.Add(new { id = Path.GetFileNameWithoutExtension(file), type = Field(job, "type"), payloadJson = Field(job, "payloadJson") });
            }
            return jobs;
        }

        private static void AnswerBeacons()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 5082)))
            {
                var reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    v = 1,
                    product = "AD Management Controller",
                    hubBaseUrl = _prefix.TrimEnd('/'),
                    enrollmentToken = _token
                }));
                while (true)
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var data = udp.Receive(ref remote);
                    if (Encoding.UTF8.GetString(data).Trim() != "KD_DISCOVER_V1")
                        continue;
                    Console.WriteLine("beacon answered to " + remote);
                    udp.Send(reply, reply.Length, remote);
                }
            }
        }

        private static string Field(JObject o, string name)
        {
            var v = o.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return v == null || v.Type == JTokenType.Null ? null : v.ToString();
        }

        private static void Reply(HttpListenerContext ctx, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static void Write(string name, string text)
        {
            if (_out != null)
                File.WriteAllText(Path.Combine(_out, name), text);
        }

        private static void Append(string name, JToken line)
        {
            if (_out != null)
                File.AppendAllText(Path.Combine(_out, name), line.ToString(Formatting.None) + Environment.NewLine);
        }
    }
}
