using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace BelbeRio.Agent.Legacy
{
    /// <summary>
    /// File integrity monitoring: hashes the files of FileServerAgentConfig.FimPaths and reports
    /// what changed since the previous pass.
    /// </summary>
    internal static class FsFimCollector
    {
        private const int MaxFiles = 500;
        internal static DateTime NextPassUtc = DateTime.MinValue;
        private static Dictionary<string, FileHash> _previous;
        private static string _previousPaths;
        private static string _lastJson = "[]";
        private static int _lastFileCount;

        private sealed class FileHash
        {
            public long SizeBytes { get; set; }
            public string Sha256 { get; set; }
        }

        /// <summary>
        /// At most one pass a minute; between passes the latest comparison is reported again. The
        /// first pass, and each pass whose folders differ from the previous pass's, only sets the
        /// baseline and reports "[]".
        /// </summary>
        public static void ApplyTo(Dictionary<string, string> inventory)
        {
            if (DateTime.UtcNow >= NextPassUtc)
            {
                NextPassUtc = DateTime.UtcNow.AddMinutes(1);
                var paths = string.Join(";", FileServerAgentConfig.FimPaths);
                var current = HashFiles();
                var changes = new List<object>();
                if (paths == _previousPaths)
                {
                    foreach (var e in current)
                    {
                        FileHash old;
                        if (!_previous.TryGetValue(e.Key, out old))
                            changes.Add(Row(e.Key, "added", e.Value));
                        else if (old.Sha256 != e.Value.Sha256)
                            changes.Add(Row(e.Key, "modified", e.Value));
                    }
                    foreach (var e in _previous.Where(p => !current.ContainsKey(p.Key)))
                        changes.Add(Row(e.Key, "deleted", e.Value));
                }
                _previous = current;
                _previousPaths = paths;
                _lastJson = JsonConvert.SerializeObject(changes);
                _lastFileCount = current.Count;
            }
            inventory["fsFimJson"] = _lastJson;
            inventory["fsFimFileCount"] = _lastFileCount.ToString();
        }

        private static object Row(string path, string change, FileHash h)
        {
            return new { path, change, sizeBytes = h.SizeBytes, sha256 = h.Sha256 };
        }

        /// <summary>
        /// Each folder and its direct subfolders, at most 500 files in all. Unreadable files and
        /// folders are skipped.
        /// </summary>
        private static Dictionary<string, FileHash> HashFiles()
        {
            var hashes = new Dictionary<string, FileHash>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in FileServerAgentConfig.FimPaths)
            {
                var folders = new List<string> { root };
                try { folders.AddRange(Directory.GetDirectories(root)); }
                catch { continue; }
                foreach (var folder in folders)
                {
                    string[] files;
                    try { files = Directory.GetFiles(folder); }
                    catch { continue; }
                    foreach (var file in files)
                    {
                        if (hashes.Count >= MaxFiles)
                            return hashes;
                        try
                        {
                            using (var sha = SHA256.Create())
                            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                hashes[file] = new FileHash
                                {
                                    SizeBytes = fs.Length,
                                    Sha256 = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant()
                                };
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return hashes;
        }
    }
}
