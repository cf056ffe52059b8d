/*
 * Calls the job runner and the audit event collector directly. Results are strings that start with
 * "OK:" or "FAIL:", and events are entries written into the Security log.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelbeRio.Agent.Legacy.Tests
{
    public class JobAndEventTests
    {
        private static string Payload(object o)
        {
            return JsonConvert.SerializeObject(o);
        }

        [Fact]
        public void FolderJobsCreateAndList()
        {
            var root = TestSupport.NewFolder();
            var path = Path.Combine(root, "Muhasebe");
            // The job type is matched case-insensitively. Creating a folder that already exists
            // still gives OK, with a different message.
            Assert.Equal("OK:Klasör oluşturuldu: " + path, LegacyJobRunner.Execute("NTFSCREATEFOLDER", Payload(new { path })));
            Assert.Equal("OK:Klasör zaten var: " + path, LegacyJobRunner.Execute("ntfsCreateFolder", Payload(new { path })));
            // A path of only whitespace is rejected.
            Assert.Equal("FAIL:path zorunlu.", LegacyJobRunner.Execute("ntfsCreateFolder", Payload(new { path = "  " })));

            // The $Recycle folder must not be listed, so the result counts 1 folder (Muhasebe) and
            // 1 file.
            Directory.CreateDirectory(Path.Combine(root, "$Recycle"));
            File.WriteAllText(Path.Combine(root, "not.txt"), "abc");
            var result = LegacyJobRunner.Execute("ntfsListFolders", Payload(new { path = root }));
            Assert.StartsWith("OK:1 klasör · 1 dosya\n", result);
            // The result is a summary line followed by a newline and then the JSON listing.
            var listing = JObject.Parse(result.Substring(result.IndexOf('\n') + 1));
            Assert.Equal("Muhasebe", (string)listing["folders"].Single()["path"]);
            // The size is in bytes: "abc" is 3.
            Assert.Equal(3L, (long)listing["files"].Single()["size"]);
        }

        [Fact]
        public void AceJobsNeedIdentityAndUnknownTypesAreUnsupported()
        {
            var path = TestSupport.NewFolder();
            Assert.Equal("FAIL:identity zorunlu.", LegacyJobRunner.Execute("ntfsAddAce", Payload(new { path })));
            Assert.Equal("FAIL:identity zorunlu.", LegacyJobRunner.Execute("ntfsRemoveAce", Payload(new { path })));
            // An unknown type gives a message with neither an OK: nor a FAIL: prefix.
            Assert.Equal("Legacy ajan bu iş tipini desteklemiyor: shadowCopy", LegacyJobRunner.Execute("shadowCopy", "{}"));

            // ntfsRemoveAce removes the rules whose account matches: a bare name matches any
            // domain's account, a name with its domain only that domain's.
            var matches = typeof(LegacyNtfsFolderJobs).GetMethod("IdentityMatches", BindingFlags.NonPublic | BindingFlags.Static);
            // The private method is reached by name through reflection, so renaming it breaks this
            // test.
            Assert.True((bool)matches.Invoke(null, new object[] { @"DOMAIN\bob", "bob" }));
            Assert.False((bool)matches.Invoke(null, new object[] { @"OTHER\bob", @"DOMAIN\bob" }));
        }

        [Fact]
        public void CollectReturnsNewFileAuditEventsOnceOldestFirst()
        {
            var collector = new LegacyFsEventCollector();
            // Draining first with no limit leaves only the four entries written below for the next
            // call.
            collector.Collect(int.MaxValue);
            TestSupport.WriteSecurityEvent(4663, "S-1", "ali", "CORP", "Security", "File", "", @"D:\IK\eski.xlsx", "0x1", "%%4417", "0x2", "0x4", "excel.exe");
            TestSupport.WriteSecurityEvent(4663, "S-1", "veli", "CORP", "Security", "File", "", @"D:\IK\bordro.xlsx", "0x1", "%%4416", "0x1", "0x4", @"C:\Program Files\Office\excel.exe");
            // Of the four entries, only veli's 4663 and the 4660 are expected. Collect(2)
            // returning exactly those two shows that ali's 4663 and the 4624 logon are not
            // reported.
            TestSupport.WriteSecurityEvent(4624, "S-1", "veli", "CORP", "logon");
            TestSupport.WriteSecurityEvent(4660, "S-1", "ayse", "CORP", "0x3e7", "Security", "0x9", "0x4", @"C:\Windows\explorer.exe");

            var events = collector.Collect(2);
            Assert.Null(collector.LastError);
            Assert.Equal(new long[] { 4663, 4660 }, events.Select(e => e.EventId));
            // Events come oldest first, ordered by RecordId.
            Assert.True(events[0].RecordId < events[1].RecordId);
            var access = events[0];
            Assert.Equal("veli", access.UserName);
            Assert.Equal("CORP", access.DomainName);
            Assert.Equal(@"D:\IK\bordro.xlsx", access.ObjectName);
            Assert.Equal("%%4416", access.AccessList);
            Assert.Equal(@"C:\Program Files\Office\excel.exe", access.ProcessName);
            var deleted = events[1];
            Assert.Equal("ayse", deleted.UserName);
            Assert.Equal(@"C:\Windows\explorer.exe", deleted.ProcessName);
            // The 4660 entry carries no object path, so ObjectName is null.
            Assert.Null(deleted.ObjectName);

            // Events already returned, and entries that were skipped, do not come back on a later
            // call.
            Assert.Empty(collector.Collect(200));
        }
    }
}
