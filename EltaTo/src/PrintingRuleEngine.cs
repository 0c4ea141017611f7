using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using Microsoft.Data.SqlClient;
using System.Printing;

namespace EltaTo
{
    // =========================================================================
    // DATA MODELS & CONFIGURATION CLASSES
    // =========================================================================
    public class PrintingRule
    {
        public int Id { get; set; }
        public int SortOrder { get; set; }
        public string RuleName { get; set; } = "";
        public string ColumnIdentifier { get; set; } = "";
        public string Operator { get; set; } = ">=";
        public string ThresholdValue { get; set; } = "";
        public string OutputValue { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
    }

    public class CsvMapping
    {
        public int ColumnIndex { get; set; }
        public string ColumnName { get; set; }
        public bool IsLineIdentifier { get; set; }
        public bool IsSpoolIdentifier { get; set; }
    }

    public class LogEntryData
    {
        public DateTime Timestamp { get; set; }
        public string SpoolId { get; set; }
        public string LineName { get; set; }
        public string Status { get; set; }
        public string PrnContent { get; set; }
        
        public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();
    }

    public class LineMapping
    {
        public int? Id { get; set; }
        public string LineName { get; set; }
        public string Coil { get; set; }
        public string Pid { get; set; }
        public string Batch { get; set; }
    }

    /// <summary>
    /// Contains file sizes, data/log breakdown, and disk usage of a database and the drive holding it.
    /// </summary>
    public class DatabaseStorageInfo
    {
        public string DatabaseName { get; set; } = "";
        public string DataFilePath { get; set; } = "";
        public string LogFilePath { get; set; } = "";
        public double DataSizeMB { get; set; }
        public double LogSizeMB { get; set; }
        /// <summary>
        /// Rounded to two places after adding, so this can differ slightly from the formatted data
        /// and log parts shown beside it.
        /// </summary>
        public double TotalSizeMB => Math.Round(DataSizeMB + LogSizeMB, 2);
        
        public string DriveLetter { get; set; } = "C:\\";
        public double DriveTotalGB { get; set; }
        public double DriveFreeGB { get; set; }
        /// <summary>
        /// Clamped at 0 so free space reported above total never shows negative usage; 500 total
        /// and 120.5 free gives 379.5 used, which is 75.9%.
        /// </summary>
        public double DriveUsedGB => Math.Max(0, Math.Round(DriveTotalGB - DriveFreeGB, 2));
        public double DriveUsedPercent => DriveTotalGB > 0 ? Math.Round((DriveUsedGB / DriveTotalGB) * 100, 1) : 0;
        
        public bool IsConnected { get; set; } = true;
        public string StatusMessage { get; set; } = "OK";
    }

    /// <summary>
    /// Detailed report of a database cleanup run.
    /// </summary>
    public class CleanupExecutionReport
    {
        public bool Success { get; set; } = false;
        public string Message { get; set; } = "";
        public DateTime ExecutionTime { get; set; } = DateTime.Now;
        public string TriggerSource { get; set; } = "Manual";
        public int RetentionDays { get; set; } = 90;
        
        // Before Cleanup (Original DB sizes)
        public DatabaseStorageInfo BeforeElvalor { get; set; } = new DatabaseStorageInfo();
        public DatabaseStorageInfo BeforeElvazo { get; set; } = new DatabaseStorageInfo();
        
        // After Cleanup (New DB sizes)
        public DatabaseStorageInfo AfterElvalor { get; set; } = new DatabaseStorageInfo();
        public DatabaseStorageInfo AfterElvazo { get; set; } = new DatabaseStorageInfo();
        
        // Step-by-step execution log messages
        public List<string> LogSteps { get; set; } = new List<string>();
        
        // Optimization results
        public double ReclaimedElvalorMB => Math.Max(0, Math.Round(BeforeElvalor.TotalSizeMB - AfterElvalor.TotalSizeMB, 2));
        public double ReclaimedElvazoMB => Math.Max(0, Math.Round(BeforeElvazo.TotalSizeMB - AfterElvazo.TotalSizeMB, 2));
        public double TotalReclaimedMB => Math.Round(ReclaimedElvalorMB + ReclaimedElvazoMB, 2);
        /// <summary>
        /// Only the Elvalor snapshots are compared, so this is meaningful for the drive holding
        /// that database only; unlike the reclaimed figures it is not clamped and can be negative.
        /// </summary>
        public double DriveFreeGainedGB => Math.Round(AfterElvalor.DriveFreeGB - BeforeElvalor.DriveFreeGB, 2);

        public string GetFormattedLogBlock()
        {
            var sb = new StringBuilder();
            sb.AppendLine("================================================================================");
            sb.AppendLine($"[CLEANUP AUDIT] Date/Time: {ExecutionTime:yyyy-MM-dd HH:mm:ss} | Trigger: {TriggerSource}");
            sb.AppendLine($"[RETENTION] Purging records older than {RetentionDays} days");
            sb.AppendLine("--------------------------------------------------------------------------------");
            
            sb.AppendLine("[STORAGE BEFORE CLEANUP]");
            sb.AppendLine($"  • Elvalor DB ({BeforeElvalor.DatabaseName}): {BeforeElvalor.TotalSizeMB:F2} MB (Data: {BeforeElvalor.DataSizeMB:F2} MB, Log: {BeforeElvalor.LogSizeMB:F2} MB)");
            sb.AppendLine($"  • ELVAZO-Print DB ({BeforeElvazo.DatabaseName}): {BeforeElvazo.TotalSizeMB:F2} MB (Data: {BeforeElvazo.DataSizeMB:F2} MB, Log: {BeforeElvazo.LogSizeMB:F2} MB)");
            // Drive lines use only the Elvalor snapshot, on the assumption that both databases
            // share that drive.
            sb.AppendLine($"  • Drive ({BeforeElvalor.DriveLetter}): Free: {BeforeElvalor.DriveFreeGB:F2} GB / Total: {BeforeElvalor.DriveTotalGB:F2} GB ({BeforeElvalor.DriveUsedPercent:F1}% Used)");
            
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine("[EXECUTION LOG]");
            foreach (var step in LogSteps)
            {
                sb.AppendLine($"  {step}");
            }
            
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine("[STORAGE AFTER CLEANUP]");
            sb.AppendLine($"  • Elvalor DB ({AfterElvalor.DatabaseName}): {AfterElvalor.TotalSizeMB:F2} MB (Data: {AfterElvalor.DataSizeMB:F2} MB, Log: {AfterElvalor.LogSizeMB:F2} MB)");
            sb.AppendLine($"  • ELVAZO-Print DB ({AfterElvazo.DatabaseName}): {AfterElvazo.TotalSizeMB:F2} MB (Data: {AfterElvazo.DataSizeMB:F2} MB, Log: {AfterElvazo.LogSizeMB:F2} MB)");
            sb.AppendLine($"  • Drive ({AfterElvalor.DriveLetter}): Free: {AfterElvalor.DriveFreeGB:F2} GB / Total: {AfterElvalor.DriveTotalGB:F2} GB ({AfterElvalor.DriveUsedPercent:F1}% Used)");
            
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine($"[RESULT] Status: {(Success ? "SUCCESS" : "FAILED")} - {Message}");
            // The Elvazo reclaim is not listed separately here, but it is included in the total.
            sb.AppendLine($"[SPACE FREED] Elvalor DB: {ReclaimedElvalorMB:F2} MB | Total Reclaimed: {TotalReclaimedMB:F2} MB");
            // Omitted when the drive's free space is unchanged to two decimals; the "+" is added
            // by hand because F2 formatting shows only the minus sign.
            if (DriveFreeGainedGB != 0)
            {
                sb.AppendLine($"[DRIVE CHANGE] Drive Free Space Change: {(DriveFreeGainedGB > 0 ? "+" : "")}{DriveFreeGainedGB:F2} GB");
            }
            sb.AppendLine("================================================================================");
            sb.AppendLine();
            return sb.ToString();
        }
    }

    /// <summary>
    /// Helper to query database & system storage information and write structured cleanup log files.
    /// </summary>
    public static class DatabaseStorageHelper
    {
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Evaluated on every access and creates the logs folder if needed. A creation failure is
        /// ignored, and the error then surfaces at the caller's file operation.
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                if (!Directory.Exists(logDir))
                {
                    try { Directory.CreateDirectory(logDir); } catch { }
                }
                return Path.Combine(logDir, "Cleanup_History.log");
            }
        }

        /// <summary>
        /// Connect to SQL Server master database to find real-time SizeMB of a DB (does not require USE databaseName context).
        /// </summary>
        public static DatabaseStorageInfo QueryDatabaseStorage(string dbName, string masterConnStr, string? directConnStr = null)
        {
            // The database name is stored in the result before validation, so even an early
            // failure return identifies which database was asked for.
            var result = new DatabaseStorageInfo { DatabaseName = dbName };
            if (string.IsNullOrWhiteSpace(dbName))
            {
                result.IsConnected = false;
                result.StatusMessage = "Database name is empty";
                return result;
            }
            
            bool found = false;
            try
            {
                using (var conn = new SqlConnection(masterConnStr))
                {
                    conn.Open();
                    // size is counted in 8 KB pages, so size * 8 / 1024 gives MB; 12800 pages
                    // becomes 100 MB. Reading sys.master_files lets the size be found from master
                    // without switching into the target database.
                    string sql = @"
                        SELECT type_desc, size * 8.0 / 1024.0 AS SizeMB, physical_name 
                        FROM sys.master_files 
                        WHERE database_id = DB_ID(@DbName)";
                        
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@DbName", dbName);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                found = true;
                                string typeDesc = reader["type_desc"]?.ToString() ?? "";
                                double sizeMB = reader["SizeMB"] != DBNull.Value ? Convert.ToDouble(reader["SizeMB"]) : 0;
                                string physical = reader["physical_name"]?.ToString() ?? "";
                                
                                if (typeDesc.Equals("ROWS", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Sizes are summed across every ROWS file, but only the first
                                    // file's path is kept, and that path alone later decides which
                                    // drive is measured. Each file is rounded before summing, so
                                    // totals can differ from the exact sum by a few hundredths.
                                    result.DataSizeMB += Math.Round(sizeMB, 2);
                                    if (string.IsNullOrEmpty(result.DataFilePath)) result.DataFilePath = physical;
                                }
                                else if (typeDesc.Equals("LOG", StringComparison.OrdinalIgnoreCase))
                                {
                                    result.LogSizeMB += Math.Round(sizeMB, 2);
                                    if (string.IsNullOrEmpty(result.LogFilePath)) result.LogFilePath = physical;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.StatusMessage = "Master query error: " + ex.Message;
            }

            // Fallback: if master query failed or returned empty, query the database directly using its entry connection string
            if (!found && !string.IsNullOrWhiteSpace(directConnStr))
            {
                try
                {
                    using (var conn = new SqlConnection(directConnStr))
                    {
                        conn.Open();
                        string sql = @"SELECT type_desc, size * 8.0 / 1024.0 AS SizeMB, physical_name FROM sys.database_files";
                        using (var cmd = new SqlCommand(sql, conn))
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                found = true;
                                string typeDesc = reader["type_desc"]?.ToString() ?? "";
                                double sizeMB = reader["SizeMB"] != DBNull.Value ? Convert.ToDouble(reader["SizeMB"]) : 0;
                                string physical = reader["physical_name"]?.ToString() ?? "";
                                
                                if (typeDesc.Equals("ROWS", StringComparison.OrdinalIgnoreCase))
                                {
                                    result.DataSizeMB += Math.Round(sizeMB, 2);
                                    if (string.IsNullOrEmpty(result.DataFilePath)) result.DataFilePath = physical;
                                }
                                else if (typeDesc.Equals("LOG", StringComparison.OrdinalIgnoreCase))
                                {
                                    result.LogSizeMB += Math.Round(sizeMB, 2);
                                    if (string.IsNullOrEmpty(result.LogFilePath)) result.LogFilePath = physical;
                                }
                            }
                        }
                    }
                    // Restores "OK" only when the fallback found rows, replacing any earlier
                    // "Master query error" text; if the fallback also returns nothing, the master
                    // error message is kept.
                    if (found) result.StatusMessage = "OK";
                }
                catch (Exception ex)
                {
                    result.IsConnected = false;
                    result.StatusMessage = "Direct query error: " + ex.Message;
                }
            }

            // Set unconditionally, so a direct-query failure that cleared IsConnected is
            // overwritten here, while a master-query failure rescued by a non-empty fallback still
            // ends connected; "found" means at least one file row came back from either query.
            result.IsConnected = found;

            // Query system drive storage (e.g. C:\) using System.IO.DriveInfo
            try
            {
                // Measures the drive holding the first data file; when no data file is known it
                // falls back to the drive of the application folder, so drive figures may then
                // describe a different disk than the database uses.
                string driveRoot = Path.GetPathRoot(!string.IsNullOrEmpty(result.DataFilePath) ? result.DataFilePath : AppDomain.CurrentDomain.BaseDirectory);
                if (string.IsNullOrEmpty(driveRoot)) driveRoot = "C:\\";
                result.DriveLetter = driveRoot;
                
                var di = new DriveInfo(driveRoot);
                // A drive that is not ready leaves DriveTotalGB and DriveFreeGB at 0, which makes
                // DriveUsedPercent report 0 rather than dividing by zero.
                if (di.IsReady)
                {
                    // Converts bytes to GB with 1024^3; 536870912000 bytes is 500 GB.
                    // AvailableFreeSpace is the space free to the current user, which can be less
                    // than the drive's total free space.
                    result.DriveTotalGB = Math.Round(di.TotalSize / (1024.0 * 1024.0 * 1024.0), 2);
                    result.DriveFreeGB = Math.Round(di.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0), 2);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DriveInfo error: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Append a formatted execution log to Cleanup_History.log file.
        /// </summary>
        public static void AppendCleanupLog(CleanupExecutionReport report)
        {
            try
            {
                // Shares the same lock as reading so that a tail read never sees a half-written
                // block from this process; writes made by other processes are not covered by it.
                lock (_fileLock)
                {
                    // Any failure is written to the console only, so a cleanup run never fails
                    // because its audit log could not be written.
                    File.AppendAllText(LogFilePath, report.GetFormattedLogBlock(), Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to append cleanup log: " + ex.Message);
            }
        }

        /// <summary>
        /// Read the tail of the log file for real-time UI viewing.
        /// </summary>
        public static string ReadRecentLogEntries(int maxLines = 150)
        {
            try
            {
                lock (_fileLock)
                {
                    string path = LogFilePath;
                    if (!File.Exists(path)) return "No cleanup history recorded yet. Click 'Clean Database Now' to perform cleanup.";
                    
                    // Reads the whole file before trimming, so the time and memory this takes grow
                    // with the full history, not with maxLines.
                    var lines = File.ReadAllLines(path, Encoding.UTF8);
                    // Returns at most maxLines from the end, so the first lines of the oldest
                    // visible block may be cut off. A maxLines of 0 or less is not guarded
                    // against; a negative value makes the array allocation throw, which the catch
                    // then turns into the error text.
                    if (lines.Length <= maxLines)
                        return string.Join(Environment.NewLine, lines);
                    else
                    {
                        var tail = new string[maxLines];
                        Array.Copy(lines, lines.Length - maxLines, tail, 0, maxLines);
                        return string.Join(Environment.NewLine, tail);
                    }
                }
            }
            catch (Exception ex)
            {
                return "Error reading log: " + ex.Message;
            }
        }

        /// <summary>
        /// Open the log file in the default viewer.
        /// </summary>
        public static void OpenLogFileInViewer()
        {
            try
            {
                string path = LogFilePath;
                if (!File.Exists(path))
                {
                    // Creates a header-only file first so the shell has something to open before
                    // any cleanup has run.
                    File.WriteAllText(path, "# Database Cleanup History Log" + Environment.NewLine + $"Created on {DateTime.Now:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine + Environment.NewLine, Encoding.UTF8);
                }
                // UseShellExecute lets the shell choose whatever program is associated with .log
                // files, without naming a viewer.
                using (var viewer = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true } }) viewer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open log file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    // =========================================================================
    // PRINT ENGINE
    // =========================================================================
    /// <summary>
    /// Watches the machines' CSV file (WatchFilePath) and turns every row appended to it into a
    /// label: the PRN template filled from the row and the line's print-master row, sent to the
    /// printer while IsPrintingEnabled, saved to the print history and reported through the
    /// events. Start() reads the settings anew, so Stop() then Start() applies saved changes.
    /// The events are raised on a worker thread.
    /// </summary>
    public class PrintingRuleEngine
    {
        private const string StatusPrinted = "Printed";
        private const string StatusFailed = "Failed";
        private const string StatusCaptured = "Captured";

        private readonly DatabaseManager _dbManager;
        // _readLock guards the read position only and is never held while an event is raised, so
        // Start/Stop on the UI thread cannot wait on a worker that waits on the UI thread.
        private readonly object _readLock = new object();
        private readonly object _processLock = new object();

        private FileSystemWatcher _watcher;
        // The bytes of the watched file handled so far: their count and their SHA-256.
        private long _readOffset;
        private IncrementalHash _readHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private bool _fileReplaced;
        // The lines handled in the watched file and in the file it last replaced: rows kept by
        // the station's own rewrite of the file (the 08:00 drop) are not handled again.
        private HashSet<string> _handledLines = new HashSet<string>();
        private HashSet<string> _replacedLines = new HashSet<string>();
        private string _watchFilePath = "";
        private string _printerName = "";
        private string _template = "";
        private string _ruleOutputPath = "";
        private List<CsvMapping> _mappings = new List<CsvMapping>();
        private List<PrintingRule> _rules = new List<PrintingRule>();

        /// <summary>
        /// The operator's printing gate. While false, appended rows are still captured, checked
        /// and saved to the history, but no label is sent.
        /// </summary>
        public bool IsPrintingEnabled { get; set; }

        public event EventHandler<string> OnPrinterError;
        public event Action<string, string, string, string, string, string> OnPrintJobCompleted;
        public event Action<string, string, string> OnBareWireDetected;

        public PrintingRuleEngine(DatabaseManager dbManager)
        {
            _dbManager = dbManager;
        }

        /// <summary>
        /// Loads the settings and starts watching WatchFilePath. Rows already in the file are
        /// skipped (ScanMissingBtn imports those); an empty path or a missing folder leaves the
        /// engine idle.
        /// </summary>
        public void Start()
        {
            Stop();

            var config = _dbManager.GetGlobalConfig();
            _watchFilePath = ConfigValue(config, "WatchFilePath");
            _printerName = ConfigValue(config, "TargetPrinterName");
            _template = ConfigValue(config, "LabelTemplateContent");
            _mappings = _dbManager.GetCsvMappings();
            _rules = _dbManager.GetPrintingRules();
            string ruleOutput = ConfigValue(config, "RuleDefaultOutput").Trim();
            _ruleOutputPath = ruleOutput.Length > 0
                ? ruleOutput
                : Path.Combine(AppContext.BaseDirectory, "Logs", "Printed", $"Rules_{DateTime.Now:yyyyMMdd_HHmmss}.log");

            if (string.IsNullOrWhiteSpace(_watchFilePath)) return;
            _watchFilePath = Path.GetFullPath(_watchFilePath);
            string folder = Path.GetDirectoryName(_watchFilePath);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;

            // Everything up to the end of the last complete line counts as already there.
            lock (_readLock)
            {
                _readOffset = 0;
                _readHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                _fileReplaced = false;
                _handledLines = new HashSet<string>();
                _replacedLines = new HashSet<string>();
                if (File.Exists(_watchFilePath)) ReadNewLines();
            }

            _watcher = new FileSystemWatcher(folder, Path.GetFileName(_watchFilePath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _watcher.Changed += OnWatchFileEvent;
            _watcher.Created += OnWatchFileEvent;
            _watcher.Deleted += OnWatchFileEvent;
            _watcher.Renamed += OnWatchFileEvent;
            _watcher.EnableRaisingEvents = true;

            // Catches a row appended between the read above and the watcher starting.
            System.Threading.Tasks.Task.Run(ProcessNewRows);
        }

        public void Stop()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
        }

        private void OnWatchFileEvent(object sender, FileSystemEventArgs e)
        {
            // Created, Deleted or Renamed means the file was replaced.
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                lock (_readLock)
                {
                    _fileReplaced = true;
                }
            }
            ProcessNewRows();
        }

        private void ProcessNewRows()
        {
            // Runs on watcher threads, where an escaping exception would end the program.
            try
            {
                lock (_processLock)
                {
                    List<string> lines;
                    lock (_readLock)
                    {
                        if (!File.Exists(_watchFilePath)) return;
                        lines = ReadNewLines();
                    }
                    foreach (string line in lines)
                    {
                        try
                        {
                            ProcessRow(line);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Print engine row error: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Print engine read error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the complete lines (ended by a line feed) after the bytes handled so far and
        /// counts them as handled; a line the machine is still writing stays for the next read.
        /// Called under _readLock.
        /// </summary>
        private List<string> ReadNewLines()
        {
            var lines = new List<string>();
            // Shared so the machine can keep writing, and replace the file, while it is read.
            using (var fs = new FileStream(_watchFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A replaced (or shorter) file goes on after the handled bytes only when it starts
                // with them, as a copy saved over the old file does; otherwise all its rows are new.
                if (_fileReplaced || fs.Length < _readOffset)
                {
                    _fileReplaced = false;
                    if (!StartsWithHandledBytes(fs))
                    {
                        _readOffset = 0;
                        _readHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        _replacedLines = _handledLines;
                        _handledLines = new HashSet<string>();
                    }
                }

                fs.Position = _readOffset;
                byte[] buffer = new byte[fs.Length - _readOffset];
                int read = 0;
                int n;
                while (read < buffer.Length && (n = fs.Read(buffer, read, buffer.Length - read)) > 0)
                {
                    read += n;
                }
                int end = read > 0 ? Array.LastIndexOf(buffer, (byte)'\n', read - 1) : -1;
                if (end < 0) return lines;

                string text = Encoding.UTF8.GetString(buffer, 0, end + 1);
                if (_readOffset == 0) text = text.TrimStart('\uFEFF');
                _readHash.AppendData(buffer, 0, end + 1);
                _readOffset += end + 1;
                foreach (string line in text.Split('\n'))
                {
                    string row = line.TrimEnd('\r');
                    if (row.Trim().Length == 0) continue;
                    _handledLines.Add(row);
                    if (!_replacedLines.Contains(row)) lines.Add(row);
                }
            }
            return lines;
        }

        private bool StartsWithHandledBytes(FileStream fs)
        {
            if (fs.Length < _readOffset) return false;
            byte[] prefix = new byte[_readOffset];
            fs.Position = 0;
            int read = 0;
            int n;
            while (read < prefix.Length && (n = fs.Read(prefix, read, prefix.Length - read)) > 0)
            {
                read += n;
            }
            return read == prefix.Length && SHA256.HashData(prefix).AsSpan().SequenceEqual(_readHash.GetCurrentHash());
        }

        private void ProcessRow(string line)
        {
            string[] fields = line.Split(',');
            if (!IsDataRow(fields, _mappings)) return;
            CsvMapping spoolMap = _mappings.FirstOrDefault(m => m.IsSpoolIdentifier);
            CsvMapping lineMap = _mappings.FirstOrDefault(m => m.IsLineIdentifier);
            string spoolId = spoolMap != null ? FieldAt(fields, spoolMap.ColumnIndex) : "";
            string lineName = lineMap != null ? FieldAt(fields, lineMap.ColumnIndex) : "";

            var lineRow = _dbManager.FetchRowByLineName(lineName);
            string coilNo = lineRow.FirstOrDefault(kvp => string.Equals(kvp.Key, "Coil", StringComparison.OrdinalIgnoreCase)).Value ?? "";
            string label = ComposeLabel(_template, fields, _mappings, lineRow);

            foreach (var rule in MatchingRules(_rules, fields))
            {
                AppendRuleOutput($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | Line: {lineName} | Spool: {spoolId} | Rule: {rule.RuleName} | Output: {rule.OutputValue}");
            }

            if (IsBareWire(fields, _mappings))
            {
                string date = MappedField(fields, _mappings, "Date") ?? DateTime.Now.ToString("yyyy-MM-dd");
                string time = MappedField(fields, _mappings, "Time") ?? DateTime.Now.ToString("HH:mm:ss");
                OnBareWireDetected?.Invoke(date, time, spoolId);
            }

            string status = StatusCaptured;
            if (IsPrintingEnabled)
            {
                status = RawPrinterHelper.SendStringToPrinter(_printerName, label) ? StatusPrinted : StatusFailed;
            }

            string fileName = Path.GetFileName(_watchFilePath);
            try
            {
                _dbManager.InsertPrintLog(lineName, spoolId, coilNo, fileName, status, label);
            }
            catch (Exception ex)
            {
                // The row is still reported, so the window shows it and a failed print still
                // stops printing.
                Console.WriteLine("Error saving print log: " + ex.Message);
            }

            OnPrintJobCompleted?.Invoke(fileName, lineName, coilNo, spoolId, status, label);

            if (status == StatusFailed)
            {
                OnPrinterError?.Invoke(this, $"The label for spool {spoolId} (line {lineName}) could not be sent to printer '{_printerName}'. Please check the printer connection.");
            }
        }

        private void AppendRuleOutput(string text)
        {
            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(_ruleOutputPath));
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.AppendAllText(_ruleOutputPath, text + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // A rules file that cannot be written never holds back the label.
                Console.WriteLine("Error writing rule output: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the template: each #ColumnName# of the mappings becomes the row's field at the
        /// mapping's ColumnIndex (empty past the row's end), then each #Key# of the line's
        /// print-master row becomes its value, as ReprintBtn_Click rebuilds an old label.
        /// Placeholders match without regard to case.
        /// </summary>
        public static string ComposeLabel(string template, string[] fields, IEnumerable<CsvMapping> mappings, IEnumerable<KeyValuePair<string, string>> lineRow)
        {
            string label = template ?? "";
            foreach (var map in mappings)
            {
                if (string.IsNullOrEmpty(map.ColumnName)) continue;
                label = label.Replace("#" + map.ColumnName + "#", FieldAt(fields, map.ColumnIndex), StringComparison.OrdinalIgnoreCase);
            }
            foreach (var kvp in lineRow)
            {
                label = label.Replace("#" + kvp.Key + "#", kvp.Value ?? "", StringComparison.OrdinalIgnoreCase);
            }
            return label;
        }

        /// <summary>
        /// The enabled rules that hold for the row, by SortOrder. A rule holds when the field at
        /// its ColumnIdentifier (a column index) compares with ThresholdValue by its Operator
        /// (&gt;, &gt;=, &lt;, &lt;=): as numbers when both are numbers, else as text. A column
        /// past the row's end or another operator never holds.
        /// </summary>
        public static List<PrintingRule> MatchingRules(IEnumerable<PrintingRule> rules, string[] fields)
        {
            var matching = new List<PrintingRule>();
            foreach (var rule in rules.Where(r => r.IsEnabled).OrderBy(r => r.SortOrder))
            {
                if (!int.TryParse((rule.ColumnIdentifier ?? "").Trim(), out int index) || index < 0 || index >= fields.Length) continue;

                string value = fields[index].Trim();
                string threshold = (rule.ThresholdValue ?? "").Trim();
                int cmp = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                          && double.TryParse(threshold, NumberStyles.Float, CultureInfo.InvariantCulture, out double limit)
                    ? number.CompareTo(limit)
                    : string.Compare(value, threshold, StringComparison.OrdinalIgnoreCase);

                bool holds;
                switch ((rule.Operator ?? "").Trim())
                {
                    case ">": holds = cmp > 0; break;
                    case ">=": holds = cmp >= 0; break;
                    case "<": holds = cmp < 0; break;
                    case "<=": holds = cmp <= 0; break;
                    default: holds = false; break;
                }
                if (holds) matching.Add(rule);
            }
            return matching;
        }

        /// <summary>
        /// True when the row's BareALM field (Elvalor's name for the bare-wire alarm, found
        /// through the mapping of that name) is a number other than zero.
        /// </summary>
        public static bool IsBareWire(string[] fields, IEnumerable<CsvMapping> mappings)
        {
            string bareAlm = MappedField(fields, mappings, "BareALM");
            return double.TryParse(bareAlm, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value != 0;
        }

        /// <summary>
        /// True for a data row of the watch CSV: it carries every mapped column, and its spool
        /// field is neither empty nor the spool mapping's own column name. The "Start Date = ..."
        /// lines and the column header row are not data rows.
        /// </summary>
        public static bool IsDataRow(string[] fields, IEnumerable<CsvMapping> mappings)
        {
            if (fields.Length < mappings.Select(m => m.ColumnIndex + 1).DefaultIfEmpty(0).Max()) return false;
            CsvMapping spoolMap = mappings.FirstOrDefault(m => m.IsSpoolIdentifier);
            if (spoolMap == null) return true;
            string spoolId = FieldAt(fields, spoolMap.ColumnIndex);
            return spoolId.Length > 0 && !string.Equals(spoolId, spoolMap.ColumnName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The field of the mapping with this column name, or null when no mapping has it.
        /// </summary>
        private static string MappedField(string[] fields, IEnumerable<CsvMapping> mappings, string columnName)
        {
            CsvMapping map = mappings.FirstOrDefault(m => string.Equals(m.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
            return map != null ? FieldAt(fields, map.ColumnIndex) : null;
        }

        private static string FieldAt(string[] fields, int index)
        {
            return index >= 0 && index < fields.Length ? fields[index].Trim() : "";
        }

        private static string ConfigValue(Dictionary<string, string> config, string key)
        {
            return config.TryGetValue(key, out string value) && value != null ? value : "";
        }
    }
}
