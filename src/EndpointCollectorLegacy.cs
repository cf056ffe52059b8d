using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using Newtonsoft.Json;

namespace BelbeRio.Agent.Legacy
{
    /// <summary>
    /// Endpoint inventory (OS, hardware, hotfixes) and the memory metric, from WMI.
    /// </summary>
    internal sealed class EndpointCollectorLegacy
    {
        private readonly Dictionary<string, string> _inventory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private DateTime _nextUtc = DateTime.MinValue;
        private string _memoryUsedPercent;

        /// <summary>
        /// The inventory is read again when older than refresh and copied on every call; the
        /// memory metric is read on every call. A failed query keeps the last values.
        /// </summary>
        public void Apply(Dictionary<string, string> inventory, Dictionary<string, string> metrics, TimeSpan refresh)
        {
            if (DateTime.UtcNow >= _nextUtc)
            {
                _nextUtc = DateTime.UtcNow.Add(refresh);
                Read("SELECT Caption, Version, CSDVersion FROM Win32_OperatingSystem", delegate(ManagementObject mo)
                {
                    _inventory["osCaption"] = Text(mo["Caption"]);
                    _inventory["osVersion"] = Text(mo["Version"]);
                    _inventory["osServicePack"] = Text(mo["CSDVersion"]);
                });
                Read("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem", delegate(ManagementObject mo)
                {
                    _inventory["hwManufacturer"] = Text(mo["Manufacturer"]);
                    _inventory["hwModel"] = Text(mo["Model"]);
                    _inventory["memoryTotalBytes"] = Text(mo["TotalPhysicalMemory"]);
                });
                Read("SELECT Name FROM Win32_Processor", delegate(ManagementObject mo) { _inventory["cpuName"] = Text(mo["Name"]); });
                var hotfixes = new List<string>();
                if (Read("SELECT HotFixID FROM Win32_QuickFixEngineering", delegate(ManagementObject mo) { hotfixes.Add(Text(mo["HotFixID"])); }))
                    _inventory["hotfixesJson"] = JsonConvert.SerializeObject(hotfixes);
            }
            foreach (var kv in _inventory)
                inventory[kv.Key] = kv.Value;

            Read("SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem", delegate(ManagementObject mo)
            {
                var total = Convert.ToDouble(mo["TotalVisibleMemorySize"] ?? 0, CultureInfo.InvariantCulture);
                var free = Convert.ToDouble(mo["FreePhysicalMemory"] ?? 0, CultureInfo.InvariantCulture);
                if (total > 0)
                    _memoryUsedPercent = Math.Round((total - free) * 100.0 / total, 1).ToString(CultureInfo.InvariantCulture);
            });
            if (_memoryUsedPercent != null)
                metrics["memoryUsedPercent"] = _memoryUsedPercent;
        }

        /// <summary>
        /// Runs the query through FileServerShareCollector.Query and hands each object to row,
        /// disposing it after. False when the query failed.
        /// </summary>
        internal static bool Read(string wql, Action<ManagementObject> row)
        {
            try
            {
                foreach (var mo in FileServerShareCollector.Query(wql))
                    using (mo)
                        row(mo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
