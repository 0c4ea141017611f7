using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EltaTo
{
    /// <summary>
    /// Telegram send result of one watched CSV file, by file name. Status is "SENT" once every
    /// alert raised from the file has been delivered and "FAILED" while some wait for a retry.
    /// </summary>
    public class CsvSendResult
    {
        public string Status { get; set; }
    }

    /// <summary>
    /// The Telegram quality-alert monitor. It watches the CSV folder (CsvWatchPath) and checks each
    /// new row of a candidate CSV file against the enabled QualityAlertRules; a rule that holds sends
    /// one alert to the shift's Telegram chat and/or by e-mail. Start() reloads the Telegram settings
    /// and the rules, so a Stop()/Start() applies saved changes. It also keeps the CSV-to-Telegram
    /// bookkeeping that MainWindow reads: the staging copies (CompletedFolder), the send result per
    /// file (SendResults), the retry delay per failed file (RetrySkipUntil) and the alert snoozes.
    /// </summary>
    public class QualityMonitorService
    {
        /// <summary>How long the same rule on the same CSV line is not alerted again.</summary>
        public static readonly TimeSpan SnoozeDuration = TimeSpan.FromMinutes(30);
        /// <summary>How long a file whose Telegram send failed waits before it is retried.</summary>
        public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);
        // The settings form shows this text when no token is stored, and saving keeps it.
        private const string TokenPlaceholder = "YOUR_TELEGRAM_BOT_TOKEN";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly DatabaseManager _db;
        // One file at a time, and one send at a time, whatever thread asks.
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        // Complete lines already checked, header included, per file name.
        private readonly ConcurrentDictionary<string, int> _linesRead = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, DateTime> _snoozedUntil = new ConcurrentDictionary<string, DateTime>();
        // Alert texts not yet delivered to Telegram, per file name; touched only under _gate.
        private readonly Dictionary<string, List<string>> _unsent = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private FileSystemWatcher _watcher;

        private string _botToken = "";
        private string _machineName = "";
        private string _dayChatId = "";
        private string _nightChatId = "";
        private TimeSpan _dayStart = new TimeSpan(8, 0, 0);
        private TimeSpan _dayEnd = new TimeSpan(20, 0, 0);
        private bool _telegramEnabled;
        private bool _emailEnabled;
        private string _watchFolder = "";
        private List<QualityAlertRule> _rules = new List<QualityAlertRule>();

        public QualityMonitorService(DatabaseManager db)
        {
            _db = db;
            CompletedWatchLookup = new SourceLookup(this);
        }

        /// <summary>The staging area where a copy of each CSV whose alerts were sent waits until MainWindow clears it.</summary>
        public string CompletedFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVAZO-Print", "StagingArea");

        public ConcurrentDictionary<string, CsvSendResult> SendResults { get; } = new ConcurrentDictionary<string, CsvSendResult>(StringComparer.OrdinalIgnoreCase);

        /// <summary>File name -> the time before which its failed Telegram send is not retried. Safe to use from any thread.</summary>
        public IDictionary<string, DateTime> RetrySkipUntil { get; } = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public SourceLookup CompletedWatchLookup { get; }

        /// <summary>Tells whether the source of a staged copy is still in the watch folder.</summary>
        public class SourceLookup
        {
            private readonly QualityMonitorService _monitor;

            internal SourceLookup(QualityMonitorService monitor)
            {
                _monitor = monitor;
            }

            public bool Exists(string stagedFile)
            {
                return !string.IsNullOrWhiteSpace(_monitor._watchFolder)
                    && File.Exists(Path.Combine(_monitor._watchFolder, Path.GetFileName(stagedFile)));
            }
        }

        /// <summary>CSV files are checked until they are renamed printed-/unprinted-.</summary>
        public static bool IsCsvTelegramCandidate(string fileName)
        {
            return fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                && !fileName.StartsWith("printed-", StringComparison.OrdinalIgnoreCase)
                && !fileName.StartsWith("unprinted-", StringComparison.OrdinalIgnoreCase);
        }

        public void Start()
        {
            LoadSettings(_db.GetGlobalConfig(), _db.GetQualityAlertRules());
            if ((!_telegramEnabled && !_emailEnabled) || string.IsNullOrWhiteSpace(_watchFolder) || !Directory.Exists(_watchFolder))
                return;

            // Rows already in a file when the monitor first sees it are not alerted, so a start does
            // not resend the history of the folder; only rows added afterwards are checked.
            foreach (var file in Directory.GetFiles(_watchFolder, "*.csv"))
            {
                string fileName = Path.GetFileName(file);
                if (!IsCsvTelegramCandidate(fileName) || _linesRead.ContainsKey(fileName)) continue;
                try { _linesRead.TryAdd(fileName, ReadCompleteLines(file).Length); }
                catch (IOException) { }
            }

            _watcher = new FileSystemWatcher(_watchFolder, "*.csv")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _watcher.Created += OnCsvChanged;
            _watcher.Changed += OnCsvChanged;
            _watcher.EnableRaisingEvents = true;
        }

        public void Stop()
        {
            if (_watcher == null) return;
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
        }

        /// <summary>Takes the Telegram keys of the global config and the alert rules; Start() calls it.</summary>
        public void LoadSettings(Dictionary<string, string> config, List<QualityAlertRule> rules)
        {
            string Get(string key) => config.TryGetValue(key, out var value) && value != null ? value.Trim() : "";

            _botToken = Get("TelegramBotToken");
            _machineName = Get("TelegramMachineName");
            if (_machineName == "") _machineName = "Print Station";
            _dayChatId = Get("TelegramDayChatId");
            _nightChatId = Get("TelegramNightChatId");
            _dayStart = ParseTime(Get("TelegramDayStart"), new TimeSpan(8, 0, 0));
            _dayEnd = ParseTime(Get("TelegramDayEnd"), new TimeSpan(20, 0, 0));
            _telegramEnabled = Get("TelegramAlertEnabled") == "True";
            _emailEnabled = Get("TelegramEmailAlertEnabled") == "True";
            _watchFolder = Get("CsvWatchPath");
            _rules = rules ?? new List<QualityAlertRule>();
        }

        // "08:00" -> 8 h. A bare number would parse as days, so anything of a day or more is refused.
        private static TimeSpan ParseTime(string text, TimeSpan fallback)
        {
            return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1) ? time : fallback;
        }

        /// <summary>
        /// The day chat between TelegramDayStart and TelegramDayEnd, the night chat otherwise. A
        /// window whose end is before its start runs past midnight.
        /// </summary>
        public string ChooseChatId(DateTime now)
        {
            var t = now.TimeOfDay;
            bool day = _dayStart <= _dayEnd ? t >= _dayStart && t < _dayEnd : t >= _dayStart || t < _dayEnd;
            return day ? _dayChatId : _nightChatId;
        }

        /// <summary>Compares as float, the type of Threshold, so a value written like the threshold equals it.</summary>
        public static bool RuleHolds(QualityAlertRule rule, float value)
        {
            switch (rule.Operator?.Trim())
            {
                case ">": return value > rule.Threshold;
                case ">=": return value >= rule.Threshold;
                case "<": return value < rule.Threshold;
                case "<=": return value <= rule.Threshold;
                default: return false;
            }
        }

        /// <summary>
        /// True, and the snooze set, when the rule is not snoozed on this line of the file; false
        /// while its snooze runs.
        /// </summary>
        public bool TrySnooze(string fileName, int lineNumber, QualityAlertRule rule, DateTime now)
        {
            string key = $"{fileName}|{lineNumber}|{rule.ColumnName}|{rule.Operator}|{rule.Threshold.ToString(CultureInfo.InvariantCulture)}".ToLowerInvariant();
            if (_snoozedUntil.TryGetValue(key, out var until) && until > now) return false;
            _snoozedUntil[key] = now + SnoozeDuration;
            return true;
        }

        public void CleanUpExpiredSnoozes()
        {
            var now = DateTime.Now;
            foreach (var snooze in _snoozedUntil)
            {
                if (snooze.Value <= now) _snoozedUntil.TryRemove(snooze.Key, out _);
            }
        }

        /// <summary>
        /// Reads the rows of the file added since the last call and returns one alert text for each
        /// enabled rule that holds on a row and is not snoozed there. The first line is the header
        /// that names the columns.
        /// </summary>
        public List<string> CheckNewRows(string csvPath, DateTime now)
        {
            string fileName = Path.GetFileName(csvPath);
            string[] lines = ReadCompleteLines(csvPath);
            _linesRead.TryGetValue(fileName, out int read);
            // Fewer lines than already read: the file was written anew, so it is read from the top.
            if (read > lines.Length) read = 0;
            _linesRead[fileName] = lines.Length;

            var alerts = new List<string>();
            if (lines.Length == 0) return alerts;
            string[] header = SplitCsvLine(lines[0]);
            for (int i = Math.Max(read, 1); i < lines.Length; i++)
            {
                string[] cells = SplitCsvLine(lines[i]);
                foreach (var rule in _rules.Where(r => r.IsEnabled))
                {
                    int column = Array.FindIndex(header, h => string.Equals(h, rule.ColumnName?.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (column < 0 || column >= cells.Length) continue;
                    if (!float.TryParse(cells[column], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) continue;
                    if (!RuleHolds(rule, value) || !TrySnooze(fileName, i + 1, rule, now)) continue;

                    alerts.Add($"⚠️ Quality alert: {_machineName}\n" +
                               $"File: {fileName} (line {i + 1})\n" +
                               $"{rule.ColumnName} = {cells[column]} ({rule.Operator} {rule.Threshold.ToString(CultureInfo.InvariantCulture)})\n" +
                               "Time: " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }
            }
            return alerts;
        }

        // Only lines ended by a line break: the last one may still be being written.
        private static string[] ReadCompleteLines(string path)
        {
            string text;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }
            var lines = text.Split('\n');
            return lines.Take(lines.Length - 1).Select(l => l.TrimEnd('\r')).ToArray();
        }

        private static string[] SplitCsvLine(string line)
        {
            return line.Split(',').Select(c => c.Trim().Trim('"').Trim()).ToArray();
        }

        private async void OnCsvChanged(object sender, FileSystemEventArgs e)
        {
            string fileName = Path.GetFileName(e.FullPath);
            if (!IsCsvTelegramCandidate(fileName)) return;

            await _gate.WaitAsync();
            try
            {
                var alerts = CheckNewRows(e.FullPath, DateTime.Now);
                if (alerts.Count == 0) return;

                if (_emailEnabled)
                {
                    foreach (var alert in alerts)
                        SmtpHelper.SendErrorNotification(_db, $"Quality Alert - {_machineName}", alert);
                }
                if (TelegramReady)
                {
                    if (!_unsent.TryGetValue(fileName, out var queue)) _unsent[fileName] = queue = new List<string>();
                    queue.AddRange(alerts);
                }

                // The staged copy waits until MainWindow's staging clean-up removes it.
                try
                {
                    Directory.CreateDirectory(CompletedFolder);
                    File.Copy(e.FullPath, Path.Combine(CompletedFolder, fileName), true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Quality monitor staging error: " + ex.Message);
                }

                await DeliverAsync(fileName);
            }
            catch (Exception ex)
            {
                // Runs on a watcher thread: a throw here would end the process.
                Console.WriteLine("Quality monitor error: " + ex.Message);
            }
            finally
            {
                _gate.Release();
            }
        }

        private bool TelegramReady => _telegramEnabled && !string.IsNullOrWhiteSpace(_botToken) && _botToken != TokenPlaceholder;

        /// <summary>Sends the waiting Telegram alerts of files whose retry delay has passed.</summary>
        public async Task RetryPendingCsvTelegramAsync()
        {
            await _gate.WaitAsync();
            try
            {
                foreach (var fileName in _unsent.Keys.ToList())
                {
                    if (!RetrySkipUntil.TryGetValue(fileName, out var until) || DateTime.Now >= until)
                        await DeliverAsync(fileName);
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        // Called under _gate. Sends the file's waiting alerts in order and stops at the first
        // failure; what is left waits for RetryDelay. Telegram switched off drops them.
        private async Task DeliverAsync(string fileName)
        {
            bool sent = true;
            if (_unsent.TryGetValue(fileName, out var queue))
            {
                while (TelegramReady && queue.Count > 0 && (sent = await SendTelegramAsync(ChooseChatId(DateTime.Now), queue[0])))
                    queue.RemoveAt(0);
                if (!TelegramReady || queue.Count == 0) _unsent.Remove(fileName);
            }

            SendResults[fileName] = new CsvSendResult { Status = sent ? "SENT" : "FAILED" };
            if (sent) RetrySkipUntil.Remove(fileName);
            else RetrySkipUntil[fileName] = DateTime.Now + RetryDelay;
        }

        /// <summary>
        /// The one Telegram sender: the Bot API sendMessage call of the settings' test button, with
        /// the text HTML-escaped for parse_mode HTML (alerts contain "&lt;" and "&gt;").
        /// </summary>
        private async Task<bool> SendTelegramAsync(string chatId, string text)
        {
            try
            {
                string url = $"https://api.telegram.org/bot{_botToken}/sendMessage";
                string html = text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                string json = JsonSerializer.Serialize(new Dictionary<string, string> { ["chat_id"] = chatId, ["text"] = html, ["parse_mode"] = "HTML" });
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await Http.PostAsync(url, content))
                {
                    if (!response.IsSuccessStatusCode)
                        Console.WriteLine($"Telegram alert failed: {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Telegram alert failed: " + ex.Message);
                return false;
            }
        }
    }
}
