using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BelbeRio.Agent.Legacy
{
    internal sealed class SecurityEventDto
    {
        public long EventId { get; set; }
        public long RecordId { get; set; }
        public DateTime TimeCreatedUtc { get; set; }
        public string UserName { get; set; }
        public string DomainName { get; set; }
        public string ObjectName { get; set; }
        public string AccessList { get; set; }
        public string ProcessName { get; set; }
    }

    /// <summary>
    /// File-access audit events from the Security log: 4663 object access, 4660 object deleted
    /// and 4670 permissions changed.
    /// </summary>
    internal sealed class LegacyFsEventCollector
    {
        private long _lastIndex = -1;

        public string LastError { get; private set; }

        /// <summary>
        /// Walks back from the newest entry to the last one already returned and gives at most max
        /// events, oldest first; the first call gives the newest max. A log that cannot be read
        /// gives an empty list and sets LastError.
        /// </summary>
        public List<SecurityEventDto> Collect(int max)
        {
            var found = new List<SecurityEventDto>();
            try
            {
                using (var log = new EventLog("Security"))
                {
                    var entries = log.Entries;
                    for (int i = entries.Count - 1; i >= 0 && found.Count < max; i--)
                    {
                        var e = entries[i];
                        if (e.Index <= _lastIndex)
                            break;
                        var dto = ToDto(e);
                        if (dto != null)
                            found.Add(dto);
                    }
                }
                LastError = null;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return new List<SecurityEventDto>();
            }
            if (found.Count > 0)
                _lastIndex = found[0].RecordId;
            found.Reverse();
            return found;
        }

        private static SecurityEventDto ToDto(EventLogEntry e)
        {
            var id = e.InstanceId;
            if (id != 4663 && id != 4660 && id != 4670)
                return null;
            var s = e.ReplacementStrings ?? new string[0];
            Func<int, string> at = i => i < s.Length ? s[i] : null;
            return new SecurityEventDto
            {
                EventId = id,
                RecordId = e.Index,
                TimeCreatedUtc = e.TimeGenerated.ToUniversalTime(),
                UserName = at(1),
                DomainName = at(2),
                ObjectName = id == 4660 ? null : at(6),
                AccessList = id == 4663 ? at(8) : null,
                ProcessName = id == 4660 ? at(7) : at(11)
            };
        }
    }
}
