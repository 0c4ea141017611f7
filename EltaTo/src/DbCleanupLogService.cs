/*
 * Records each database cleanup run as one JSON line appended to a history file in a logs folder
 * under the program's base directory. DbCleanupLogEntry and DbCleanupStepDuration hold a run's
 * figures, and DbCleanupLogService serializes an entry and appends it under a shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace EltaTo
{
    public class DbCleanupStepDuration
    {
        public string Step { get; set; } = "";
        public int Milliseconds { get; set; }
    }

    /// <summary>One automatic database cleanup run, as RunSilentDbCleanupAsync records it.</summary>
    public class DbCleanupLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Trigger { get; set; } = "";
        public string User { get; set; } = "";
        public string Source { get; set; } = "";
        public int RetentionDays { get; set; }
        public DateTime DeleteBeforeDate { get; set; }
        public double ElvalorBeforeMb { get; set; }
        public double ElvalorAfterMb { get; set; }
        public double ElvazoBeforeMb { get; set; }
        public double ElvazoAfterMb { get; set; }
        public int ProcessingJobsDeleted { get; set; }
        public int EquipmentRowsDeleted { get; set; }
        public int SuccessRows { get; set; }
        public int FailedRows { get; set; }
        public Dictionary<string, int> FailedFormats { get; set; } = new Dictionary<string, int>();
        public List<DbCleanupStepDuration> Durations { get; set; } = new List<DbCleanupStepDuration>();
    }

    /// <summary>
    /// Appends one JSON line per cleanup run to logs\DbCleanup_History.jsonl in the program's
    /// folder, beside DatabaseStorageHelper's Cleanup_History.log.
    /// </summary>
    public class DbCleanupLogService
    {
        /// <summary>
        /// Static, so every service instance shares one lock; it orders writers within this process
        /// only.
        /// </summary>
        private static readonly object _fileLock = new object();

        public string LogFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "DbCleanup_History.jsonl");

        public void Write(DbCleanupLogEntry entry)
        {
            // Serializing before locking keeps the locked section short, and the appended newline
            // keeps each entry on its own line.
            string line = JsonSerializer.Serialize(entry) + Environment.NewLine;
            lock (_fileLock)
            {
                // Creates the logs folder if it is missing so the append can succeed, and does
                // nothing if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                File.AppendAllText(LogFilePath, line, Encoding.UTF8);
            }
        }
    }
}
