using System;

namespace BelbeRio.Agent.Legacy
{
    /// <summary>
    /// Runs the jobs that the hub hands out. Returns the job's "OK:" or "FAIL:" text and never
    /// throws.
    /// </summary>
    internal static class LegacyJobRunner
    {
        public static string Execute(string type, string payloadJson)
        {
            try
            {
                switch ((type ?? "").ToLowerInvariant())
                {
                    case "ntfsaddace":
                        return LegacyNtfsFolderJobs.AddAce(payloadJson);
                    case "ntfsremoveace":
                        return LegacyNtfsFolderJobs.RemoveAce(payloadJson);
                    case "ntfscreatefolder":
                        return LegacyNtfsFolderJobs.CreateFolder(payloadJson);
                    case "ntfslistfolders":
                        return LegacyNtfsFolderJobs.ListFolders(payloadJson);
                    default:
                        // AgentLoop counts "desteklemiyor" as a failure.
                        return "Legacy ajan bu iş tipini desteklemiyor: " + type;
                }
            }
            catch (Exception ex)
            {
                return "FAIL:" + ex.Message;
            }
        }
    }
}
