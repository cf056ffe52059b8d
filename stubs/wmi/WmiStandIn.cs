// Stand-in for WMI, which is part of the Windows host (Mono's System.Management throws on every
// query). Only what the agent calls is here. Queries of the form
// "SELECT ... FROM Class [WHERE Prop=value or 'value']" are answered from the JSON file named by
// the environment variable WMI_STANDIN_FILE: {"Win32_Share": [{"Name": ..., "Path": ..., "Type": 0}]}.
// Without the file, or for a class that the file lacks, a query gives no instances.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex WqlRx = new Regex(
            @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:'([^']*)'|(\S+)))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string _wql;

        public ManagementObjectSearcher(string queryString)
        {
            _wql = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var m = WqlRx.Match(_wql ?? "");
            if (!m.Success)
                throw new ArgumentException("Invalid query: " + _wql);
            var rows = new List<ManagementObject>();
            var file = Environment.GetEnvironmentVariable("WMI_STANDIN_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return new ManagementObjectCollection(rows);
            var instances = JObject.Parse(File.ReadAllText(file)).GetValue(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase) as JArray;
            foreach (var o in (instances ?? new JArray()).OfType<JObject>())
            {
                var row = new ManagementObject(o);
                if (m.Groups[2].Success)
                {
                    var want = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
                    var have = Convert.ToString(row[m.Groups[2].Value], CultureInfo.InvariantCulture);
                    if (!string.Equals(have, want, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                rows.Add(row);
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _rows;

        internal ManagementObjectCollection(List<ManagementObject> rows)
        {
            _rows = rows;
        }

        public IEnumerator GetEnumerator()
        {
            return _rows.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly JObject _properties;

        internal ManagementObject(JObject properties)
        {
            _properties = properties;
        }

        /// <summary>A plain value: string, long, double, bool, or null for a missing property.</summary>
        public object this[string propertyName]
        {
            get
            {
                var v = _properties.GetValue(propertyName, StringComparison.OrdinalIgnoreCase) as JValue;
                return v == null ? null : v.Value;
            }
        }

        public void Dispose()
        {
        }
    }
}
