/*
 * Holds the agent's fixed identity values and a data folder under the machine-wide application
 * data directory, plus two JSON-backed stores for settings and enrollment state. Both stores build
 * their file paths from DataRoot, create that folder before reading, and serialize access per
 * instance with a private lock. A missing file, a file that deserializes to null, or one that
 * fails to parse yields a fresh default object. Only state is written back here.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace BelbeRio.Agent.Legacy
{
    internal static class LegacyConstants
    {
        public const string ServiceName = "BelbeRioAgentLegacy";
        public const string ProductName = "BelbeRio Agent (Legacy 2008)";
        public const string Channel = "legacy-2008";
        public static readonly string Version = ComputeVersion();
        /// <summary>
        /// Example: with ProgramData at C:\ProgramData, this is C:\ProgramData\BelbeRioAgentLegacy.
        /// </summary>
        public static readonly string DataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ServiceName);

        private static string ComputeVersion()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v != null ? string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build) : "0.0.0";
        }
    }

    /// <summary>
    /// Initializer defaults survive when the JSON omits a property, because Json.NET only sets
    /// members it finds in the text.
    /// </summary>
    internal sealed class AgentConfig
    {
        public string HubBaseUrl { get; set; } = "";
        public string EnrollmentToken { get; set; } = "";
        public bool AutoDiscover { get; set; } = true;
    }

    internal sealed class AgentState
    {
        public string AgentId { get; set; }
        public string DeviceToken { get; set; }
        public string MachineGuid { get; set; }
        public string LastKnownHubUrl { get; set; }
    }

    internal static class LegacyJson
    {
        /// <summary>
        /// Ignore keeps null state fields out of the written file, and on read a null in the file
        /// leaves the property at its initializer value.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };
    }

    internal sealed class ConfigStore
    {
        private readonly object _gate = new object();
        private readonly string _path = Path.Combine(LegacyConstants.DataRoot, "agent.json");

        public AgentConfig Load()
        {
            lock (_gate)
            {
                // StateStore.Save does not create this folder, so it relies on a Load having run
                // first.
                Directory.CreateDirectory(LegacyConstants.DataRoot);
                if (!File.Exists(_path))
                    return new AgentConfig();
                try
                {
                    return JsonConvert.DeserializeObject<AgentConfig>(File.ReadAllText(_path), LegacyJson.Settings) ?? new AgentConfig();
                }
                catch
                {
                    return new AgentConfig();
                }
            }
        }
    }

    internal sealed class StateStore
    {
        private readonly object _gate = new object();
        private readonly string _path = Path.Combine(LegacyConstants.DataRoot, "state.json");

        public AgentState Load()
        {
            lock (_gate)
            {
                Directory.CreateDirectory(LegacyConstants.DataRoot);
                if (!File.Exists(_path))
                    return new AgentState();
                try
                {
                    return JsonConvert.DeserializeObject<AgentState>(File.ReadAllText(_path), LegacyJson.Settings) ?? new AgentState();
                }
                catch
                {
                    return new AgentState();
                }
            }
        }

        /// <summary>
        /// Writes under the same lock as Load, so on one instance a Load never sees a half-written
        /// file; a null state is written as "null", which Load turns back into a default
        /// AgentState.
        /// </summary>
        public void Save(AgentState state)
        {
            lock (_gate)
                File.WriteAllText(_path, JsonConvert.SerializeObject(state, LegacyJson.Settings));
        }
    }
}
