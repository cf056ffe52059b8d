/*
 * Carries out folder jobs that arrive as JSON payloads and answers with a string starting with
 * "OK:" or "FAIL:", catching exceptions so none leaves the public methods. AddAce and RemoveAce
 * share TryRead for the payload, ParseRights and ParseAccessType to map text to ACL enums, and end
 * by appending the folder's current ACL via SerializeAcl. CreateFolder and ListFolders read only a
 * path; ListFolders also returns a capped, sorted listing and the ACL as JSON after the first
 * line. IdentityMatches and ToSid let an existing rule be found by full account name, bare name or
 * SID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelbeRio.Agent.Legacy
{
    /// <summary>NTFS klasör ACE işlemleri.</summary>
    internal static class LegacyNtfsFolderJobs
    {
        public static string AddAce(string payloadJson)
        {
            string path, identity, rights, accessType; bool identityOnly; string error;
            if (!TryRead(payloadJson, out path, out identity, out rights, out accessType, out identityOnly, out error))
                return "FAIL:" + error;
            try
            {
                var di = new DirectoryInfo(path);
                if (!di.Exists) return "FAIL:Klasör yok: " + path;
                // A value starting with "S-1-" is taken as a SID string and anything else as an
                // account name; a name that cannot be resolved throws and ends as FAIL with the
                // exception message.
                IdentityReference id = identity.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
                    ? (IdentityReference)new SecurityIdentifier(identity)
                    : new NTAccount(identity);
                // The rule inherits to subfolders and files, and its type is Allow unless the
                // payload says Deny.
                var rule = new FileSystemAccessRule(id, ParseRights(rights),
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    ParseAccessType(accessType));
                // Only the access (DACL) section is read and written back, so the owner and audit
                // entries are left as they are.
                var ds = di.GetAccessControl(AccessControlSections.Access);
                ds.AddAccessRule(rule);
                di.SetAccessControl(ds);
                return "OK:ACE eklendi: " + identity + " @ " + path + "\n" + SerializeAcl(path);
            }
            catch (Exception ex) { return "FAIL:" + ex.Message; }
        }

        /// <summary>
        /// Removes explicit rules whose identity and Allow/Deny type match the payload; inherited
        /// rules are skipped, since they can only be changed on the parent they come from.
        /// </summary>
        public static string RemoveAce(string payloadJson)
        {
            string path, identity, rights, accessType; bool identityOnly; string error;
            if (!TryRead(payloadJson, out path, out identity, out rights, out accessType, out identityOnly, out error))
                return "FAIL:" + error;
            try
            {
                var di = new DirectoryInfo(path);
                if (!di.Exists) return "FAIL:Klasör yok: " + path;
                var removeRights = ParseRights(rights);
                var at = ParseAccessType(accessType);
                var ds = di.GetAccessControl(AccessControlSections.Access);
                int removed = 0;
                // Example: identity "bob" with identityOnly false and rights "Read" removes an
                // explicit Allow rule for "DOMAIN\bob" that holds Modify, because Modify includes
                // the Read bits.
                foreach (FileSystemAccessRule r in ds.GetAccessRules(true, false, typeof(NTAccount)))
                {
                    if (r.IsInherited) continue;
                    string rid = r.IdentityReference != null ? r.IdentityReference.Value : null;
                    if (!IdentityMatches(rid, identity)) continue;
                    if (r.AccessControlType != at) continue;
                    // With identityOnly (the default) the rights value is ignored and every
                    // explicit rule of that identity and type is removed; otherwise any
                    // overlapping bit is enough, not an exact match.
                    if (!identityOnly && (r.FileSystemRights & removeRights) == 0) continue;
                    ds.RemoveAccessRuleSpecific(r);
                    removed++;
                }
                // The SID pass runs only when the name pass removed nothing, so a rule is never
                // counted twice; it lets a SID string in the payload compare directly as text.
                if (removed == 0)
                {
                    // Eşleşme yoksa SID ile tekrar dene
                    foreach (FileSystemAccessRule r in ds.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                    {
                        if (r.IsInherited) continue;
                        string rid = r.IdentityReference != null ? r.IdentityReference.Value : null;
                        if (!IdentityMatches(rid, identity)) continue;
                        if (r.AccessControlType != at) continue;
                        if (!identityOnly && (r.FileSystemRights & removeRights) == 0) continue;
                        ds.RemoveAccessRuleSpecific(r);
                        removed++;
                    }
                }
                // Nothing is written back when no rule matched, so the folder's ACL stays
                // untouched.
                if (removed == 0)
                    return "FAIL:Eşleşen açık ACE yok: " + identity;
                di.SetAccessControl(ds);
                return "OK:" + removed + " ACE kaldırıldı: " + identity + " @ " + path + "\n" + SerializeAcl(path);
            }
            catch (Exception ex) { return "FAIL:" + ex.Message; }
        }

        /// <summary>
        /// Returns OK both when the folder is created and when it already exists; CreateDirectory
        /// also creates any missing parent folders.
        /// </summary>
        public static string CreateFolder(string payloadJson)
        {
            try
            {
                // A null or blank payload parses as an empty object, which then fails the path
                // check.
                var o = JObject.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
                var path = ((string)o["path"] ?? "").Trim();
                if (string.IsNullOrWhiteSpace(path))
                    return "FAIL:path zorunlu.";
                if (Directory.Exists(path))
                    return "OK:Klasör zaten var: " + path;
                Directory.CreateDirectory(path);
                return "OK:Klasör oluşturuldu: " + path;
            }
            catch (Exception ex)
            {
                return "FAIL:" + ex.Message;
            }
        }

        /// <summary>
        /// The first line carries the counts; after the newline comes JSON with the path, its
        /// subfolders, its files and its ACL.
        /// </summary>
        public static string ListFolders(string payloadJson)
        {
            try
            {
                var o = JObject.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
                var path = ((string)o["path"] ?? "").Trim();
                // shareRoot defaults to path, so without it each folder's relative path is just
                // its own name; for example, path D:\Share\A with shareRoot D:\Share gives "A\Sub"
                // for D:\Share\A\Sub.
                var shareRoot = ((string)o["shareRoot"] ?? path).Trim();
                if (string.IsNullOrWhiteSpace(path)) return "FAIL:path zorunlu.";
                if (!Directory.Exists(path)) return "FAIL:Klasör yok: " + path;
                var root = NormPath(shareRoot);
                var folders = new List<object>();
                // The 400 cap is applied before hidden names are filtered out, so fewer than 400
                // folders may come back even when more exist.
                foreach (var dir in Directory.GetDirectories(path).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).Take(400))
                {
                    var name = Path.GetFileName(dir);
                    // Skips the volume metadata folder and names starting with "$", such as the
                    // recycle bin folder.
                    if (string.IsNullOrWhiteSpace(name) || string.Equals(name, "System Volume Information", StringComparison.OrdinalIgnoreCase) || name.StartsWith("$"))
                        continue;
                    folders.Add(new { name, path = RelPath(root, NormPath(dir)), fullPath = dir });
                }
                var files = new List<object>();
                foreach (var f in Directory.GetFiles(path).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Take(500))
                {
                    var name = Path.GetFileName(f);
                    if (string.IsNullOrWhiteSpace(name) || name.StartsWith("$")) continue;
                    long size = 0;
                    DateTime? mod = null;
                    // A file that vanishes or cannot be read still appears in the list, with size
                    // 0 and a null lastModified.
                    try { var fi = new FileInfo(f); size = fi.Length; mod = fi.LastWriteTimeUtc; } catch { }
                    files.Add(new { name, size, lastModified = mod });
                }
                var acl = ReadAclList(path);
                var json = JsonConvert.SerializeObject(new { path, folders, files, acl });
                return "OK:" + folders.Count + " klasör · " + files.Count + " dosya\n" + json;
            }
            catch (Exception ex)
            {
                return "FAIL:" + ex.Message;
            }
        }

        /// <summary>
        /// Example: "D:/Share/" becomes "D:\Share", and null becomes "".
        /// </summary>
        private static string NormPath(string p)
        {
            return (p ?? "").Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>
        /// Strips root plus one backslash from full, ignoring case; full equal to root gives "",
        /// and a path outside root falls back to its last segment. Example: root "D:\Share" with
        /// full "D:\Share\A\B" gives "A\B", while "E:\X\Y" gives "Y".
        /// </summary>
        private static string RelPath(string root, string full)
        {
            var r = root.TrimEnd('\\') + "\\";
            if (full.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                return full.Substring(r.Length);
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ? "" : Path.GetFileName(full);
        }

        /// <summary>
        /// Sets every out value before parsing, so callers get defined values even on failure:
        /// rights "Modify", accessType "Allow", identityOnly true. identityOnly accepts a JSON
        /// boolean or the string "true" in any case, and any other value counts as false. Returns
        /// false with a message for unparsable JSON or a blank path or identity.
        /// </summary>
        private static bool TryRead(string payloadJson, out string path, out string identity, out string rights, out string accessType, out bool identityOnly, out string error)
        {
            path = identity = rights = accessType = "";
            identityOnly = true;
            error = "";
            try
            {
                var o = JObject.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
                path = ((string)o["path"] ?? "").Trim();
                identity = ((string)o["identity"] ?? "").Trim();
                rights = ((string)o["rights"] ?? "Modify").Trim();
                accessType = ((string)o["accessType"] ?? "Allow").Trim();
                if (o["identityOnly"] != null)
                    identityOnly = o["identityOnly"].Type == JTokenType.Boolean
                        ? (bool)o["identityOnly"]
                        : string.Equals((string)o["identityOnly"], "true", StringComparison.OrdinalIgnoreCase);
                if (string.IsNullOrWhiteSpace(path)) { error = "path zorunlu."; return false; }
                if (string.IsNullOrWhiteSpace(identity)) { error = "identity zorunlu."; return false; }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Matches on the full name ignoring case, then, when either name has no domain part, on
        /// the part after the last "\", then on the resolved SID. Example: "DOMAIN\bob" matches
        /// "bob", but not "OTHER\bob".
        /// </summary>
        private static bool IdentityMatches(string ruleId, string target)
        {
            if (string.IsNullOrWhiteSpace(ruleId) || string.IsNullOrWhiteSpace(target)) return false;
            if (string.Equals(ruleId.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            Func<string, string> short_ = s =>
            {
                var i = s.LastIndexOf('\\');
                return i >= 0 ? s.Substring(i + 1) : s;
            };
            // The bare-name rule applies only when at least one side lacks a domain, so two names
            // with different domains never match by name alone.
            if ((ruleId.IndexOf('\\') < 0 || target.IndexOf('\\') < 0)
                && string.Equals(short_(ruleId), short_(target), StringComparison.OrdinalIgnoreCase)) return true;
            // The SID check comes last because it may need an account lookup; a side that cannot
            // be resolved gives null and so no match.
            try
            {
                var aSid = ToSid(ruleId);
                var bSid = ToSid(target);
                if (aSid != null && bSid != null && string.Equals(aSid, bSid, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the canonical SID string, or null when the value cannot be parsed or resolved.
        /// </summary>
        private static string ToSid(string value)
        {
            try
            {
                if (value.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                    return new SecurityIdentifier(value).Value;
                return new NTAccount(value).Translate(typeof(SecurityIdentifier)).Value;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only the first comma-separated token counts, so "Read, Write" gives Read, and "list"
        /// maps to ReadData alone. Any other token goes through Enum.TryParse ignoring case, which
        /// also accepts enum names and numbers; an empty or unknown token falls back to Modify.
        /// </summary>
        private static FileSystemRights ParseRights(string rights)
        {
            var token = (rights ?? "").Split(',')[0].Trim();
            switch (token.ToLowerInvariant())
            {
                case "fullcontrol":
                case "full":
                    return FileSystemRights.FullControl;
                case "modify":
                case "change":
                    return FileSystemRights.Modify;
                case "readandexecute":
                case "rx":
                    return FileSystemRights.ReadAndExecute;
                case "read":
                    return FileSystemRights.Read;
                case "write":
                    return FileSystemRights.Write;
                case "list":
                case "listfoldercontents":
                    return FileSystemRights.ReadData;
                default:
                    FileSystemRights fs;
                    return Enum.TryParse(token, true, out fs) ? fs : FileSystemRights.Modify;
            }
        }

        /// <summary>
        /// Any value other than "Deny" in any case, including null, means Allow.
        /// </summary>
        private static AccessControlType ParseAccessType(string t)
        {
            return string.Equals(t, "Deny", StringComparison.OrdinalIgnoreCase)
                ? AccessControlType.Deny
                : AccessControlType.Allow;
        }

        private static string SerializeAcl(string path)
        {
            return JsonConvert.SerializeObject(new { acl = ReadAclList(path) });
        }

        /// <summary>
        /// Lists at most 40 rules, inherited ones included, with names translated to accounts where
        /// possible; a read error stops the loop and returns whatever was gathered, possibly an
        /// empty list, without failing the job.
        /// </summary>
        private static List<object> ReadAclList(string path)
        {
            var list = new List<object>();
            try
            {
                var di = new DirectoryInfo(path);
                var ds = di.GetAccessControl(AccessControlSections.Access);
                foreach (FileSystemAccessRule r in ds.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    if (list.Count >= 40) break;
                    list.Add(new
                    {
                        identity = r.IdentityReference != null ? r.IdentityReference.Value : "?",
                        rights = r.FileSystemRights.ToString(),
                        type = r.AccessControlType.ToString(),
                        inherited = r.IsInherited
                    });
                }
            }
            catch { }
            return list;
        }
    }
}
