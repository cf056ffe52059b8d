/*
 * Samples files on file shares for likely sensitive data and returns counts plus a JSON array of
 * findings. Sample walks each share's shallow listing from EnumerateShallow, sleeping between
 * files, and hands each path to Classify. Classify checks mail-store extensions, then name tokens,
 * then, while a content allowance lasts, the first bytes of small text files against the regexes.
 * Findings are built by Row and serialized with Json.NET. A file budget and a cap of 80 findings
 * stop the walk early, and access errors skip a share, folder or file silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace BelbeRio.Agent.Legacy
{
    /// <summary>
    /// Dosya sunucusu paylaşımlarında hızlı, read-only örnekleme.
    /// Tam tarama değil — dağıtılmış ajan için sabit bütçe.
    /// </summary>
    internal static class FileServerDiscoverySampler
    {
        /// <summary>
        /// Tokens are matched in array order as ordinal substrings of the lowercased name, and the
        /// first match wins. So "musteri_credit.csv" hits "credit" before "musteri" and becomes
        /// pci. Short tokens also match inside words, e.g. "company.txt" contains "pan".
        /// </summary>
        private static readonly string[] SensitiveNameTokens = new[]
        {
            "kimlik", "tckn", "tcno", "tc_no", "pasaport", "passport", "ssn", "sgk",
            "iban", "bordro", "maas", "maaş", "salary", "payroll", "kredi", "credit",
            "cvv", "pan", "pci", "pii", "musteri", "müşteri", "patient", "ephi"
        };

        private static readonly HashSet<string> DlpExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".pst", ".ost", ".mbox", ".eml"
        };

        private static readonly HashSet<string> PeekExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".csv", ".log", ".tsv", ".json"
        };

        private static readonly Regex EmailRx = new Regex(
            @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}",
            RegexOptions.Compiled);

        /// <summary>
        /// The letters TR, two digits, five 4-digit groups and a final 2-digit group, each
        /// optionally preceded by one whitespace. IgnoreCase also accepts "tr".
        /// </summary>
        private static readonly Regex IbanTrRx = new Regex(
            @"\bTR\d{2}\s?\d{4}\s?\d{4}\s?\d{4}\s?\d{4}\s?\d{4}\s?\d{2}\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// A standalone 11-digit number not starting with 0. Classify only counts it alongside a
        /// name hint.
        /// </summary>
        private static readonly Regex Digit11Rx = new Regex(
            @"\b[1-9]\d{10}\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Cap on rows across all shares.
        /// </summary>
        private const int MaxFindings = 80;
        /// <summary>
        /// Most bytes read from any one file.
        /// </summary>
        private const int PeekBytes = 2048;

        public static DiscoveryResult Sample(
            IEnumerable<ShareHint> shares,
            int maxFiles = 200,
            bool contentPeek = true,
            int throttleMs = 5)
        {
            var rows = new List<object>();
            int piiCount = 0;
            int dlpCount = 0;
            // File budget is clamped to 20..2000, so maxFiles 5 gives 20. The content allowance is
            // a third of it, at least 10: 200 gives 66, and 20 gives 10.
            int budget = Math.Max(20, Math.Min(2000, maxFiles));
            int contentBudget = contentPeek ? Math.Max(10, budget / 3) : 0;

            throttleMs = Math.Max(0, Math.Min(200, throttleMs));

            foreach (var s in shares)
            {
                if (budget <= 0) break;
                if (rows.Count >= MaxFindings) break;
                if (string.IsNullOrWhiteSpace(s.Path) || !Directory.Exists(s.Path)) continue;

                try
                {
                    foreach (var file in EnumerateShallow(s.Path))
                    {
                        if (budget-- <= 0 || rows.Count >= MaxFindings) break;

                        if (throttleMs > 0) Thread.Sleep(throttleMs);

                        // Passed by ref so one content allowance is shared across all shares.
                        var hit = Classify(file, s.Share, s.EveryoneFull, ref contentBudget);
                        if (hit == null) continue;

                        rows.Add(hit.Row);
                        if (hit.IsDlp) dlpCount++;
                        else piiCount++;
                    }
                }
                catch
                {
                    // ACL / geçici erişim hatası — sessiz geç
                }
            }

            // Anonymous property names from Row become the JSON keys.
            return new DiscoveryResult(piiCount, dlpCount, JsonConvert.SerializeObject(rows));
        }

        /// <summary>
        /// Builds the list eagerly: up to 60 files in the root, plus up to 40 from each of the
        /// first 30 subdirectories, with no deeper recursion (at most 1260 paths). If listing the
        /// root fails, whatever was collected is returned and subdirectories are skipped. A failing
        /// subdirectory is skipped alone.
        /// </summary>
        private static IEnumerable<string> EnumerateShallow(string root)
        {
            var files = new List<string>();
            try
            {
                foreach (var f in Directory.EnumerateFiles(root).Take(60))
                    files.Add(f);
            }
            catch
            {
                return files;
            }

            try
            {
                foreach (var sub in Directory.EnumerateDirectories(root).Take(30))
                {
                    try
                    {
                        foreach (var f in Directory.EnumerateFiles(sub).Take(40))
                            files.Add(f);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return files;
        }

        /// <summary>
        /// Returns at most one finding per file, from the first rule that matches, or null. Name
        /// and extension rules cost nothing; only content rules consume the allowance.
        /// </summary>
        private static Hit Classify(string path, string share, bool everyoneFull, ref int contentBudget)
        {
            string name;
            string ext;
            try
            {
                name = Path.GetFileName(path) ?? "";
                ext = Path.GetExtension(path) ?? "";
            }
            catch
            {
                return null;
            }

            var nameLower = name.ToLowerInvariant();

            if (DlpExtensions.Contains(ext))
            {
                // Mail stores are the only hits flagged IsDlp. Severity rises to high when
                // everyoneFull is set.
                return new Hit(Row(share, path, name, "dlp", "ext-mail-store", everyoneFull ? "high" : "medium", name, everyoneFull), true);
            }

            foreach (var tok in SensitiveNameTokens)
            {
                if (nameLower.IndexOf(tok, StringComparison.Ordinal) < 0) continue;
                var cat = tok == "kredi" || tok == "credit" || tok == "cvv" || tok == "pan" || tok == "pci"
                    ? "pci"
                    : "pii";
                return new Hit(Row(share, path, name, cat, "name-" + tok, everyoneFull ? "high" : "medium", name, everyoneFull), false);
            }

            // Content is read only for the listed text extensions and only while allowance
            // remains.
            if (contentBudget <= 0 || !PeekExtensions.Contains(ext)) return null;

            try
            {
                var fi = new FileInfo(path);
                // Empty files and files over 2,000,000 bytes are skipped without cost. The
                // allowance is spent before reading, so a read that throws still uses it up.
                if (!fi.Exists || fi.Length == 0 || fi.Length > 2_000_000) return null;
                contentBudget--;

                var text = ReadPeek(path);
                if (string.IsNullOrEmpty(text)) return null;

                if (IbanTrRx.IsMatch(text))
                    return new Hit(Row(share, path, name, "pii", "content-iban", everyoneFull ? "high" : "medium", "IBAN benzeri desen", everyoneFull), false);

                var emails = EmailRx.Matches(text).Count;
                // Needs at least three addresses in the peeked text. This rule stays medium
                // regardless of everyoneFull.
                if (emails >= 3)
                    return new Hit(Row(share, path, name, "pii", "content-email", "medium", "Çoklu e-posta adresi", everyoneFull), false);

                // The name hint includes "csv", so any .csv file, e.g. "data.csv", qualifies on
                // the number pattern alone.
                if (Digit11Rx.IsMatch(text) && (nameLower.IndexOf("tc", StringComparison.Ordinal) >= 0 ||
                    nameLower.IndexOf("kimlik", StringComparison.Ordinal) >= 0 ||
                    nameLower.IndexOf("csv", StringComparison.Ordinal) >= 0))
                {
                    return new Hit(Row(share, path, name, "pii", "content-tckn-like", everyoneFull ? "high" : "medium", "11 haneli sayı örüntüsü", everyoneFull), false);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A single Read may return fewer than 2048 bytes. FileShare.ReadWrite allows opening files
        /// others are writing. A UTF-8 character split at the cut decodes as a replacement
        /// character.
        /// </summary>
        private static string ReadPeek(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var buf = new byte[PeekBytes];
                int n = fs.Read(buf, 0, buf.Length);
                if (n <= 0) return "";
                return Encoding.UTF8.GetString(buf, 0, n);
            }
        }

        /// <summary>
        /// Evidence is the file name for name and extension rules and a fixed description for
        /// content rules. Matched content is never stored.
        /// </summary>
        private static object Row(string share, string path, string name, string category, string rule,
            string severity, string evidence, bool everyoneFull)
        {
            return new
            {
                share,
                path,
                name,
                category,
                rule,
                severity,
                evidence,
                everyoneFull
            };
        }

        /// <summary>
        /// Share labels output rows, Path is the directory walked, and EveryoneFull raises
        /// severity.
        /// </summary>
        internal sealed class ShareHint
        {
            public ShareHint(string share, string path, bool everyoneFull)
            {
                Share = share;
                Path = path;
                EveryoneFull = everyoneFull;
            }

            public string Share { get; }
            public string Path { get; }
            public bool EveryoneFull { get; }
        }

        /// <summary>
        /// PiiCount covers every non-DLP row, pci category included.
        /// </summary>
        internal sealed class DiscoveryResult
        {
            public DiscoveryResult(int piiCount, int dlpCount, string json)
            {
                PiiCount = piiCount;
                DlpCount = dlpCount;
                Json = json;
            }

            public int PiiCount { get; }
            public int DlpCount { get; }
            public string Json { get; }
        }

        /// <summary>
        /// Pairs a row with the flag Sample uses to choose which counter to bump.
        /// </summary>
        private sealed class Hit
        {
            public Hit(object row, bool isDlp)
            {
                Row = row;
                IsDlp = isDlp;
            }

            public object Row { get; }
            public bool IsDlp { get; }
        }
    }
}
