using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelbeRio.Agent.Legacy.Tests
{
    /// <summary>
    /// xUnit creates and disposes a new instance for each test, so Dispose runs after every test.
    /// </summary>
    public class FileServerTests : IDisposable
    {
        /// <summary>
        /// These are the settings every test after the first starts from. Auditing is off and no
        /// FIM paths are set.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["fsDiscoveryEnabled"] = "1", ["fsDiscoveryIntervalMinutes"] = "60", ["fsDiscoveryMaxFiles"] = "200",
            ["fsDiscoveryContentPeek"] = "1", ["fsDiscoveryThrottleMs"] = "5", ["fsRotStaleDays"] = "90",
            ["fsAutoEnableObjectAuditing"] = "0", ["fsFimPaths"] = ""
        };

        public void Dispose()
        {
            FileServerAgentConfig.Apply(Defaults);
        }

        [Fact]
        public void ShareCollectorReportsSharesStaleFilesAndSensitiveData()
        {
            // Under the default 90-day limit, only eski.txt, at 200 days old, counts as stale. The
            // other files give the three discovery rules checked below.
            var share = TestSupport.NewFolder();
            var old = Path.Combine(share, "eski.txt");
            File.WriteAllText(old, "arsiv");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-200));
            File.WriteAllText(Path.Combine(share, "bordro.xlsx"), "x");
            File.WriteAllText(Path.Combine(share, "arsiv.pst"), "x");
            Directory.CreateDirectory(Path.Combine(share, "Liste"));
            File.WriteAllText(Path.Combine(share, "Liste", "adres.csv"), "a@firma.com.tr;b@firma.com.tr;c@ornek.org");
            // Of the three shares, only Ortak is expected in the count and in the listing. The
            // $-suffixed name and the type-1 share are left out. The single disk has 10 of 100
            // free and is expected to count as critical.
            TestSupport.UseWmiFile(JsonConvert.SerializeObject(new
            {
                Win32_Share = new object[]
                {
                    new { Name = "Ortak", Path = share, Type = 0 },
                    new { Name = "Gizli$", Path = share, Type = 0 },
                    new { Name = "Yazici", Path = "", Type = 1 }
                },
                Win32_LogicalDisk = new[] { new { DeviceID = "D:", FreeSpace = 10L, Size = 100L, DriveType = 3 } }
            }));

            var collector = new FileServerShareCollector();
            var metrics = new Dictionary<string, string>();
            var inventory = new Dictionary<string, string>();
            // Collection finishes asynchronously, so ApplyTo is polled until fsCollectedAtUtc is
            // no longer empty.
            TestSupport.WaitFor(() =>
            {
                collector.ApplyTo(inventory, metrics);
                return inventory["fsCollectedAtUtc"] != "";
            }, "share collection");

            Assert.Equal("1", metrics["fsShareCount"]);
            Assert.Equal("1", metrics["fsDiskCriticalCount"]);
            Assert.Equal("1", metrics["fsStaleFileCount"]);
            Assert.Equal("2", metrics["fsPiiHitCount"]);
            Assert.Equal("1", metrics["fsDlpHitCount"]);
            Assert.Equal("Ortak", (string)JArray.Parse(inventory["fsSharesJson"])[0]["name"]);
            Assert.Contains(JArray.Parse(inventory["fsStaleFilesJson"]), r => (string)r["path"] == old);
            var rules = JArray.Parse(inventory["fsDiscoveryJson"]).Select(r => (string)r["rule"]);
            Assert.Equal(new[] { "content-email", "ext-mail-store", "name-bordro" }, rules.OrderBy(r => r));
        }

        [Fact]
        public void ApplyTakesHubSettingsAndKeepsValuesThatDoNotParse()
        {
            // "false" and "TRUE" are both read as booleans. fsFimPaths is split on ';', and the
            // blank middle entry is dropped.
            FileServerAgentConfig.Apply(new Dictionary<string, string>
            {
                ["fsDiscoveryEnabled"] = "false", ["fsDiscoveryIntervalMinutes"] = "15", ["fsDiscoveryMaxFiles"] = "500",
                ["fsDiscoveryContentPeek"] = "0", ["fsDiscoveryThrottleMs"] = "0", ["fsRotStaleDays"] = "30",
                ["fsAutoEnableObjectAuditing"] = "TRUE", ["fsFimPaths"] = @"D:\Ortak; ;E:\IK"
            });
            // "evet", "1.5" and "" do not parse, so the values from the first Apply must stay.
            // Keys that are not given also keep their values.
            FileServerAgentConfig.Apply(new Dictionary<string, string>
            {
                ["fsDiscoveryEnabled"] = "evet", ["fsDiscoveryIntervalMinutes"] = "1.5", ["fsRotStaleDays"] = ""
            });
            // A null dictionary must change nothing and must not throw.
            FileServerAgentConfig.Apply(null);

            Assert.False(FileServerAgentConfig.DiscoveryEnabled);
            Assert.Equal(15, FileServerAgentConfig.DiscoveryIntervalMinutes);
            Assert.Equal(500, FileServerAgentConfig.DiscoveryMaxFiles);
            Assert.False(FileServerAgentConfig.DiscoveryContentPeek);
            Assert.Equal(0, FileServerAgentConfig.DiscoveryThrottleMs);
            Assert.Equal(30, FileServerAgentConfig.RotStaleDays);
            Assert.True(FileServerAgentConfig.AutoEnableObjectAuditing);
            Assert.Equal(new[] { @"D:\Ortak", @"E:\IK" }, FileServerAgentConfig.FimPaths);
        }

        [Fact]
        public void EnforcerRunsAuditpolOnlyWhenTheSettingIsOn()
        {
            // AUDITPOL_STATE points at a fresh path, and the test takes the file's existence as
            // proof that auditpol ran.
            var state = Path.Combine(TestSupport.NewFolder(), "auditpol.state");
            Environment.SetEnvironmentVariable("AUDITPOL_STATE", state);

            // A zero interval makes the call due at once, and with the default setting off it must
            // write nothing.
            FsObjectAuditingEnforcer.EnsureIfDue(TimeSpan.Zero);
            Assert.False(File.Exists(state));

            FileServerAgentConfig.Apply(new Dictionary<string, string> { ["fsAutoEnableObjectAuditing"] = "1" });
            FsObjectAuditingEnforcer.EnsureIfDue(TimeSpan.Zero);
            Assert.StartsWith("OK ", FsObjectAuditingEnforcer.LastStatus);
            // Auditing must be turned on for both success and failure of the given subcategory.
            Assert.Equal("{0CCE921D-69AE-11D9-BED3-505054503030} success:enable failure:enable", File.ReadAllText(state).Trim());
        }

        [Fact]
        public void FimReportsAddedModifiedAndDeletedFiles()
        {
            var root = TestSupport.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "alt"));
            var kept = Path.Combine(root, "hosts.txt");
            var changed = Path.Combine(root, "web.config");
            var removed = Path.Combine(root, "alt", "eski.ini");
            var added = Path.Combine(root, "alt", "yeni.ini");
            File.WriteAllText(kept, "same");
            File.WriteAllText(changed, "v1");
            File.WriteAllText(removed, "gone");
            var inventory = new Dictionary<string, string>();
            // A pass with no paths is run first, so the next pass sees root as a newly watched
            // folder.
            FileServerAgentConfig.Apply(new Dictionary<string, string> { ["fsFimPaths"] = "" });
            // Setting NextPassUtc to MinValue makes ApplyTo run a pass now instead of waiting for
            // its schedule.
            FsFimCollector.NextPassUtc = DateTime.MinValue;
            FsFimCollector.ApplyTo(inventory);
            // A pass over newly watched folders only sets the baseline.
            FileServerAgentConfig.Apply(new Dictionary<string, string> { ["fsFimPaths"] = root });
            FsFimCollector.NextPassUtc = DateTime.MinValue;
            FsFimCollector.ApplyTo(inventory);
            // The first pass over root only records the baseline, so it reports no changes.
            Assert.Equal("[]", inventory["fsFimJson"]);

            File.WriteAllText(changed, "v2");
            File.Delete(removed);
            File.WriteAllText(added, "new");
            FsFimCollector.NextPassUtc = DateTime.MinValue;
            FsFimCollector.ApplyTo(inventory);

            // After the changes, root holds hosts.txt, web.config and alt/yeni.ini, which is 3
            // files.
            Assert.Equal("3", inventory["fsFimFileCount"]);
            var rows = JArray.Parse(inventory["fsFimJson"]).ToDictionary(r => (string)r["path"], r => (string)r["change"]);
            Assert.Equal(new Dictionary<string, string> { [added] = "added", [changed] = "modified", [removed] = "deleted" }, rows);
            // SHA-256 of "v2".
            var sha = (string)JArray.Parse(inventory["fsFimJson"]).Single(r => (string)r["path"] == changed)["sha256"];
            // The hash is expected as lowercase hex.
            Assert.Equal("fb04dcb6970e4c3d1873de51fd5a50d7bb46b3383113602665c350ec40b5f990", sha);
        }

        [Fact]
        public void EndpointInventoryAndMemoryMetricComeFromWmi()
        {
            // Memory used is (4194304 − 1048576) / 4194304, which is 75%. The total in bytes comes
            // from Win32_ComputerSystem.TotalPhysicalMemory, not from those kilobyte figures.
            TestSupport.UseWmiFile(@"{
                ""Win32_OperatingSystem"": [{ ""Caption"": ""Windows Server 2008 R2"", ""Version"": ""6.1.7601"", ""CSDVersion"": ""Service Pack 1"",
                                              ""FreePhysicalMemory"": 1048576, ""TotalVisibleMemorySize"": 4194304 }],
                ""Win32_ComputerSystem"": [{ ""Manufacturer"": ""Dell"", ""Model"": ""PowerEdge R710"", ""TotalPhysicalMemory"": 4294967296 }],
                ""Win32_Processor"": [{ ""Name"": ""Xeon E5520"" }],
                ""Win32_QuickFixEngineering"": [{ ""HotFixID"": ""KB976932"" }, { ""HotFixID"": ""KB2506212"" }]
            }");
            var inventory = new Dictionary<string, string>();
            var metrics = new Dictionary<string, string>();
            new EndpointCollectorLegacy().Apply(inventory, metrics, TimeSpan.FromHours(6));

            Assert.Equal("Windows Server 2008 R2", inventory["osCaption"]);
            Assert.Equal("6.1.7601", inventory["osVersion"]);
            Assert.Equal("Service Pack 1", inventory["osServicePack"]);
            Assert.Equal("Dell", inventory["hwManufacturer"]);
            Assert.Equal("PowerEdge R710", inventory["hwModel"]);
            Assert.Equal("4294967296", inventory["memoryTotalBytes"]);
            Assert.Equal("Xeon E5520", inventory["cpuName"]);
            // Hotfix IDs are expected as a JSON array in the order WMI returned them.
            Assert.Equal("[\"KB976932\",\"KB2506212\"]", inventory["hotfixesJson"]);
            Assert.Equal("75", metrics["memoryUsedPercent"]);
        }
    }
}
