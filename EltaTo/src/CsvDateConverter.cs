/*
 * Watches a folder tree and rewrites "Start Date = " and "Stop Date = " values in small files from
 * yyyy-MM-dd to dd/MM/yyyy, in place. Start creates a FileSystemWatcher. Its Created and Changed
 * events store each path in a shared dictionary with a due time half a second ahead. A background
 * loop, also begun by Start, polls that dictionary every 250 ms and passes due paths to
 * ProcessFileAsync. ScanExistingFilesAsync applies the same conversion to files already on disk,
 * and Stop disposes the watcher and clears the flag that keeps the loop alive.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EltaTo
{
    public static class CsvDateConverter
    {
        /// <summary>
        /// Maps a full file path to the earliest time it may be processed.
        /// </summary>
        private static ConcurrentDictionary<string, DateTime> _pendingFiles = new ConcurrentDictionary<string, DateTime>();
        private static FileSystemWatcher? _watcher;
        private static bool _isRunning = false;
        /// <summary>
        /// Default path, replaced by the argument of the first Start that gets past the guards.
        /// </summary>
        private static string _currentPath = @"D:\Datafiles";

        // 當轉換完成時觸發，參數為轉換的檔案數量
        public static event Action<int>? OnCsvFixed;

        public static void Start(string rootPath)
        {
            // 路徑防呆
            if (string.IsNullOrWhiteSpace(rootPath)) return;

            // 如果原本在跑，但路徑變了，先停止
            if (_isRunning && !string.Equals(_currentPath, rootPath, StringComparison.OrdinalIgnoreCase))
            {
                // Stop clears _isRunning, so the check below falls through and a new watcher is
                // built on the new path.
                Stop();
            }
            
            // 如果已經在跑且路徑相同，就不用動
            if (_isRunning) return;

            _currentPath = rootPath;
            // If creating the directory fails, Start returns with no watcher and _isRunning still
            // false.
            if (!Directory.Exists(_currentPath))
            {
                try { Directory.CreateDirectory(_currentPath); }
                catch { return; } // 沒權限或路徑錯誤就放棄，不讓程式崩潰
            }

            _watcher = new FileSystemWatcher
            {
                Path = _currentPath,
                IncludeSubdirectories = true,
                Filter = "*.*",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };

            _watcher.Created += OnFileEvent;
            _watcher.Changed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
            // The polling loop runs only while this flag is true, so Stop ends it on its next
            // pass.
            _isRunning = true;
            
            // 開始背景監控
            Task.Run(ProcessPendingFilesAsync);
        }

        public static void Stop()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
            _isRunning = false;
        }

        // 掃描現有檔案
        public static async Task<int> ScanExistingFilesAsync(string path, IProgress<string>? progress = null)
        {
            int convertedCount = 0;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return 0;

                var files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
                int totalFiles = files.Length;
                int current = 0;

                foreach (var file in files)
                {
                    current++;
                    // Counts only files whose content actually changed.
                    if (await ProcessFileAsync(file)) convertedCount++;

                    // Reports every tenth file, so a 25-file scan reports at 10 and 20 only.
                    if (progress != null && current % 10 == 0) 
                    {
                        progress.Report($"Scanning {current} / {totalFiles} ... (Fixed: {convertedCount})");
                    }
                    
                    await Task.Delay(2); // 讓出 CPU
                }
            }
            catch { /* 掃描中斷也不影響主程式 */ }
            
            return convertedCount;
        }

        private static void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            // A later event for the same path overwrites the due time, so a burst of writes
            // becomes one pass 500 ms after the last event. The conversion's own write raises
            // another event, but the rewritten dates no longer match the pattern, so that pass
            // writes nothing.
            _pendingFiles[e.FullPath] = DateTime.Now.AddMilliseconds(500);
        }

        private static async Task ProcessPendingFilesAsync()
        {
            while (_isRunning)
            {
                var now = DateTime.Now;
                foreach (var kvp in _pendingFiles)
                {
                    // Processing happens only if TryRemove succeeds, so an entry already removed
                    // is skipped.
                    if (now >= kvp.Value && _pendingFiles.TryRemove(kvp.Key, out _))
                    {
                        await ProcessFileAsync(kvp.Key);
                    }
                }
                await Task.Delay(250);
            }
        }

        internal static async Task<bool> ProcessFileAsync(string filePath)
        {
            int maxRetries = 5;
            // An IOException, such as a file still held by its writer, waits one second and
            // retries, up to five tries. Any other exception stops at once, and both cases end in
            // false.
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    if (!File.Exists(filePath)) return false;
                    var fileInfo = new FileInfo(filePath);
                    // Files over 1 MiB (1,048,576 bytes) are skipped and count as unchanged.
                    if (fileInfo.Length > 1024 * 1024) return false; // 略過大檔

                    string content;
                    // FileShare.ReadWrite lets the read proceed while another process still has
                    // the file open for writing.
                    using (var reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.Latin1, false))
                    {
                        content = await reader.ReadToEndAsync();
                    }

                    bool changed = false;
                    var regex = new Regex(@"(Start Date = |Stop Date = )(\d{4})-(\d{2})-(\d{2})", RegexOptions.Compiled);
                    
                    string newContent = regex.Replace(content, match => 
                    {
                        // Set only when the pattern matches at least once, which decides whether
                        // the file is rewritten.
                        changed = true;
                        string prefix = match.Groups[1].Value;
                        string year = match.Groups[2].Value;
                        string month = match.Groups[3].Value; 
                        string day = match.Groups[4].Value;   
                        return $"{prefix}{day}/{month}/{year}";
                    });

                    if (changed)
                    {
                        // Open without truncation is enough: Latin-1 gives one character per byte
                        // both ways, so every byte but the dates' is written back as read (a BOM
                        // and any code page included), and yyyy-MM-dd and dd/MM/yyyy are both 10
                        // characters, so the rewritten text keeps its length.
                        using (var writer = new StreamWriter(new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None), Encoding.Latin1))
                        {
                            await writer.WriteAsync(newContent);
                        }
                        // Raised once per rewritten file, by whichever caller is running, either
                        // the scan or the polling loop.
                        OnCsvFixed?.Invoke(1);
                    }
                    return changed;
                }
                catch (IOException) { await Task.Delay(1000); } 
                catch (Exception) { break; } 
            }
            return false;
        }
    }
}
