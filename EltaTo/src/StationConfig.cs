using System;
using System.Collections.Generic;
using System.Globalization;

namespace EltaTo
{
    /// <summary>
    /// Typed view of the GlobalConfig keys that the audit timer, the nightly cleanup, the CSV
    /// auto-fix and the sync read. It is not a second store: StationConfigRepository builds it
    /// from GetGlobalConfig() and writes it back to the same keys.
    /// </summary>
    public class StationConfig
    {
        public string WatchFilePath { get; set; } = "";
        public string CsvWatchFolder { get; set; } = "";
        public bool EnableSmartKattMachineSync { get; set; }
        public bool ElvalorAutoCleanupEnabled { get; set; }
        public int ElvalorRetentionDays { get; set; } = 90;
        public string ElvalorDbName { get; set; } = "";
        public string ElvalorDbUser { get; set; } = "";
        public string ElvalorDbPass { get; set; } = "";
        public bool IsSmtpEnabled { get; set; }
        public bool AutoReportEnabled { get; set; }
        public string ReportSchedule { get; set; } = "Daily";
        // 08:10 is the first slot after ReportScheduler's 08:00-08:05 daily window, so a daily
        // report already sent there is not sent again.
        public int ReportScheduleHour { get; set; } = 8;
        public int ReportScheduleMinute { get; set; } = 10;
        /// <summary>The date part of LastReportSent, the marker ReportScheduler also writes.</summary>
        public DateTime LastReportDate { get; set; } = DateTime.MinValue;
        public DateTime LastDailyCleanupDate { get; set; } = DateTime.MinValue;
        public DateTime LastCsvFixDate { get; set; } = DateTime.MinValue;

        // LastReportSent as read (e.g. "2024-12-10_Daily"), kept so an unchanged date writes back
        // ReportScheduler's own marker.
        internal string LastReportSent { get; set; } = "";
        // The key/values this view was read as; SaveConfig writes only the keys that differ.
        internal Dictionary<string, string> ReadValues { get; set; } = new Dictionary<string, string>();
    }

    public class StationConfigRepository
    {
        private const string DateFormat = "yyyy-MM-dd";
        private readonly DatabaseManager _db;

        public StationConfigRepository(DatabaseManager db)
        {
            _db = db;
        }

        public StationConfig LoadConfig() => FromValues(_db.GetGlobalConfig());

        /// <summary>
        /// Writes back the keys whose value changed since the config was read, so a key written
        /// meanwhile by someone else (ReportScheduler's LastReportSent) is not overwritten with a
        /// stale value, and keys that were absent are not filled with defaults.
        /// </summary>
        public void SaveConfig(StationConfig config)
        {
            var changed = ChangedValues(config);
            if (changed.Count > 0)
                _db.SaveConfigValues(changed);
            foreach (var kv in changed)
                config.ReadValues[kv.Key] = kv.Value;
        }

        public static StationConfig FromValues(IDictionary<string, string> values)
        {
            string Str(string key, string fallback) => values.TryGetValue(key, out var v) && v != null ? v : fallback;
            // Flags accept "True" and "1", as LoadSettings reads them.
            bool Bool(string key) => values.TryGetValue(key, out var v) && (v == "True" || v == "1");
            int Int(string key, int fallback) => values.TryGetValue(key, out var v) && int.TryParse(v, out int i) ? i : fallback;

            var config = new StationConfig
            {
                WatchFilePath = Str("WatchFilePath", ""),
                CsvWatchFolder = Str("CsvWatchPath", ""),
                EnableSmartKattMachineSync = Bool("SmartKattSyncEnabled"),
                ElvalorAutoCleanupEnabled = Bool("ElvalorAutoCleanupEnabled"),
                ElvalorRetentionDays = Int("ElvalorRetentionDays", 90),
                ElvalorDbName = Str("ElvalorDbName", ""),
                ElvalorDbUser = Str("ElvalorDbUser", ""),
                ElvalorDbPass = Str("ElvalorDbPass", ""),
                IsSmtpEnabled = Bool("SmtpEnabled"),
                AutoReportEnabled = Bool("AutoReportEnabled"),
                ReportSchedule = Str("ReportSchedule", "Daily"),
                ReportScheduleHour = Int("ReportScheduleHour", 8),
                ReportScheduleMinute = Int("ReportScheduleMinute", 10),
                LastReportSent = Str("LastReportSent", ""),
                LastDailyCleanupDate = ParseDate(Str("LastDailyCleanupDate", "")),
                LastCsvFixDate = ParseDate(Str("LastCsvFixDate", ""))
            };
            config.LastReportDate = ParseDate(config.LastReportSent);
            config.ReadValues = ToValues(config);
            return config;
        }

        /// <summary>All the keys the config holds, in GlobalConfig's text form.</summary>
        public static Dictionary<string, string> ToValues(StationConfig config)
        {
            string DateText(DateTime d) => d == DateTime.MinValue ? "" : d.ToString(DateFormat, CultureInfo.InvariantCulture);
            // The marker keeps ReportScheduler's form "yyyy-MM-dd_<schedule>"; while the date is
            // the one read, the marker read is kept as it was.
            string marker = config.LastReportDate.Date == ParseDate(config.LastReportSent)
                ? config.LastReportSent
                : $"{DateText(config.LastReportDate)}_{config.ReportSchedule}";

            return new Dictionary<string, string>
            {
                ["WatchFilePath"] = config.WatchFilePath ?? "",
                ["CsvWatchPath"] = config.CsvWatchFolder ?? "",
                ["SmartKattSyncEnabled"] = config.EnableSmartKattMachineSync.ToString(),
                ["ElvalorAutoCleanupEnabled"] = config.ElvalorAutoCleanupEnabled.ToString(),
                ["ElvalorRetentionDays"] = config.ElvalorRetentionDays.ToString(CultureInfo.InvariantCulture),
                ["ElvalorDbName"] = config.ElvalorDbName ?? "",
                ["ElvalorDbUser"] = config.ElvalorDbUser ?? "",
                ["ElvalorDbPass"] = config.ElvalorDbPass ?? "",
                ["SmtpEnabled"] = config.IsSmtpEnabled.ToString(),
                ["AutoReportEnabled"] = config.AutoReportEnabled.ToString(),
                ["ReportSchedule"] = config.ReportSchedule ?? "",
                ["ReportScheduleHour"] = config.ReportScheduleHour.ToString(CultureInfo.InvariantCulture),
                ["ReportScheduleMinute"] = config.ReportScheduleMinute.ToString(CultureInfo.InvariantCulture),
                ["LastReportSent"] = marker,
                ["LastDailyCleanupDate"] = DateText(config.LastDailyCleanupDate),
                ["LastCsvFixDate"] = DateText(config.LastCsvFixDate)
            };
        }

        // Reads the leading "yyyy-MM-dd" of a date key or of a LastReportSent marker; anything
        // else reads as never (DateTime.MinValue).
        private static DateTime ParseDate(string text)
        {
            return text != null && text.Length >= DateFormat.Length
                && DateTime.TryParseExact(text.Substring(0, DateFormat.Length), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d : DateTime.MinValue;
        }

        /// <summary>The keys of ToValues whose text differs from what the config was read as.</summary>
        public static Dictionary<string, string> ChangedValues(StationConfig config)
        {
            var changed = new Dictionary<string, string>();
            foreach (var kv in ToValues(config))
            {
                if (!config.ReadValues.TryGetValue(kv.Key, out var old) || old != kv.Value)
                    changed[kv.Key] = kv.Value;
            }
            return changed;
        }
    }
}
