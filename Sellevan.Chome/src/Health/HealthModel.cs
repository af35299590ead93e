/*
 * Plain data classes that make up a health report, plus a helper that turns an optional time into
 * a UTC ISO 8601 string with whole seconds, or null when no time is given.
 */
using System;
using System.Collections.Generic;

namespace Sellevan.Chome.Health
{
    public class HealthReport
    {
        public string Sku { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
        public string InstanceId { get; set; }
        public string State { get; set; }
        public string StartedUtc { get; set; }
        public long UptimeSeconds { get; set; }
        public LicenceHealth Licence { get; set; }
        public DependencyHealth Dependency { get; set; }
        public List<string> Warnings { get; set; }
        public Dictionary<string, object> Extra { get; set; }

        /// <summary>
        /// The collections start empty, so callers can add to them directly and they serialize as
        /// empty rather than null.
        /// </summary>
        public HealthReport()
        {
            Warnings = new List<string>();
            Extra = new Dictionary<string, object>();
        }
    }

    public class LicenceHealth
    {
        public string State { get; set; }
        public string Detail { get; set; }
    }

    public class DependencyHealth
    {
        public string Name { get; set; }
        public bool Reachable { get; set; }
        public string LastContactUtc { get; set; }
        public string LastError { get; set; }
    }

    public static class HealthTime
    {
        public static string Iso(DateTime? value)
        {
            // No time gives null rather than a string.
            if (!value.HasValue)
            {
                return null;
            }

            var moment = value.Value;
            // An unspecified kind is read as local time before conversion, so 12:00 on a host at
            // UTC+2 yields 10:00:00Z for that day. The format drops fractional seconds.
            if (moment.Kind == DateTimeKind.Unspecified)
            {
                moment = DateTime.SpecifyKind(moment, DateTimeKind.Local);
            }

            return moment.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        }
    }
}
