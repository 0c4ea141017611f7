using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace EltaTo
{
    /// <summary>
    /// Start-up and shut-down of the main window: builds the window, creates and joins every
    /// service the handlers use, and stops them all when the window closes.
    /// </summary>
    public partial class MainWindow : Window
    {
        // Services
        private DatabaseManager _dbManager;
        private PrintingRuleEngine _engine;
        private MqttBroadcastManager _mqttManager;
        private LaserSplitterService _splitterService;
        private ReportScheduler _reportScheduler;
        private SmartKattSyncManager _smartKattManager;
        private QualityMonitorService _qualityMonitor;

        // Typed view of the GlobalConfig keys and the services of the scheduler and recent jobs
        private StationConfigRepository _repo;
        private StationConfig _config;
        private ElvalorService _service;
        private ReportMailer _mailer;
        private ErrorLogService _error;
        private DiagnosticsService _diagService;
        private JobsViewModel _viewModel;

        // The Telegram quality monitor keeps the CSV-to-Telegram bookkeeping; these names read it there
        private QualityMonitorService _workflowService => _qualityMonitor;
        private ConcurrentDictionary<string, CsvSendResult> _sendResults => _qualityMonitor.SendResults;
        private IDictionary<string, DateTime> _watchRetrySkipUntil => _qualityMonitor.RetrySkipUntil;
        private QualityMonitorService.SourceLookup _completedWatchLookup => _qualityMonitor.CompletedWatchLookup;

        // Collections behind the grids
        internal ObservableCollection<LogEntryData> PrintLogs { get; } = new();
        internal ObservableCollection<CsvMapping> CsvMappings { get; } = new();
        internal ObservableCollection<PrintingRule> PrintingRulesList { get; } = new();
        internal ObservableCollection<BareWireSpool> BareWireSpools { get; } = new();
        internal ObservableCollection<SplitterOutputRow> SplitterOutputRows { get; } = new();
        internal ObservableCollection<SplitterLiveReading> SplitterLiveReadings { get; } = new();

        // Window state
        private string _loadedPrnContent = "";
        private int _failedStopAttempts = 0;
        private long _prevMqttSent = -1;
        private long _prevMqttRecv = -1;
        private bool _mqttPulseStep;
        private int _sysStatsBusy = 0;
        private readonly Dictionary<int, TimeSpan> _prevProcCpuTimes = new();
        private DateTime _prevCpuSampleUtc;
        private DispatcherTimer _sysStatsTimer;
        private DateTime _lastScheduleCheck = DateTime.MinValue;
        private bool _shiftDayChimedThisDay;
        private DateTime _lastShiftDayChimeDate;
        private DateTime _lastCsvFixDate;
        private int _simulatedJobCount = 0;
        private int _splitterInspectSlaveId = 1;
        private int _dailyCsvFixedCount = 0;

        // Timers started by Window_Loaded
        private System.Timers.Timer _auditTimer;
        private DispatcherTimer _splitterUiTimer;
        private DispatcherTimer _machineSyncTimer;

        public MainWindow()
        {
            InitializeComponent();
            BuildLayout();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _dbManager = new DatabaseManager();
            // A fresh install creates its database here, before any setting is read; only what is
            // missing is created.
            try { _dbManager.InitializeDatabaseSchema(); }
            catch (Exception ex) { Console.WriteLine("Database not initialized: " + ex.Message); }

            HistoryGrid.ItemsSource = PrintLogs;
            BareWireList.ItemsSource = BareWireSpools;
            CsvDateConverter.OnCsvFixed += count => Dispatcher.BeginInvoke(new Action(() =>
            {
                _dailyCsvFixedCount += count;
                DailyCsvFixedCountTxt.Text = $"CSV fixed: {_dailyCsvFixedCount}";
            }));

            LoadSettings();
            RefreshHistoryGrid();
            RefreshStorageSizes();

            // The print engine watches the CSV from the start; printing itself is restored to the
            // state UpdateEngineStatus saved, and needs a loaded PRN template like StartEngine_Click.
            _engine = new PrintingRuleEngine(_dbManager);
            _engine.OnPrinterError += Engine_OnPrinterError;
            _engine.OnPrintJobCompleted += Engine_OnPrintJobCompleted;
            _engine.OnBareWireDetected += Engine_OnBareWireDetected;
            bool printing = false;
            try
            {
                var config = _dbManager.GetGlobalConfig();
                printing = config.TryGetValue(DatabaseManager.EngineStatusKey, out var state) && state == "True" && !string.IsNullOrWhiteSpace(_loadedPrnContent);
                _engine.Start();
            }
            catch (Exception ex) { Console.WriteLine("Print engine not started: " + ex.Message); }
            _engine.IsPrintingEnabled = printing;
            UpdateStatusUI(printing);

            _mqttManager = new MqttBroadcastManager(_dbManager);
            _mqttManager.StatusUpdated += MqttManager_StatusUpdated;
            _mqttManager.Start();
            MqttEnabledChk.Checked += MqttEnabledChk_Checked;

            _splitterService = new LaserSplitterService();
            LoadSplitterSettingsToUi();
            if (_splitterService.Config.autoStart) _splitterService.Start();
            RefreshSplitterUi();
            _splitterUiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _splitterUiTimer.Tick += (_, _) => RefreshSplitterUi();
            _splitterUiTimer.Start();

            _reportScheduler = new ReportScheduler(_dbManager);
            _reportScheduler.Start();
            _smartKattManager = new SmartKattSyncManager(_dbManager);
            _smartKattManager.Start();
            _qualityMonitor = new QualityMonitorService(_dbManager);
            try { _qualityMonitor.Start(); } catch (Exception ex) { Console.WriteLine("Quality monitor not started: " + ex.Message); }

            _repo = new StationConfigRepository(_dbManager);
            try { _config = _repo.LoadConfig(); } catch { _config = StationConfigRepository.FromValues(new Dictionary<string, string>()); }
            _service = new ElvalorService(_dbManager);
            _viewModel = new JobsViewModel();
            _viewModel.PropertyChanged += (_, _) => ProcessedCountTxt.Text = _viewModel.ProcessedCount.ToString();
            _error = new ErrorLogService();
            _diagService = new DiagnosticsService();
            _mailer = new ReportMailer(_dbManager, _reportScheduler, _diagService);
            LoadRecentJobs();
            _viewModel.RefreshStatsFromJobs();

            // The audit timer ticks well inside the schedule's shortest window (10 s); each tick
            // first reloads the typed config, so settings saved in the UI apply.
            _auditTimer = new System.Timers.Timer(2000);
            _auditTimer.Elapsed += (s, args) =>
            {
                try { _config = _repo.LoadConfig(); } catch { }
                AuditTrailTimer_Tick(s, args);
            };
            _auditTimer.Start();

            _machineSyncTimer = new DispatcherTimer { Interval = MachineSyncInterval() };
            _machineSyncTimer.Tick += async (_, _) =>
            {
                _machineSyncTimer.Interval = MachineSyncInterval();
                try
                {
                    CleanupSentCsvFromStaging();
                    // The scan retries pending Telegram sends itself; without the sync they are retried here.
                    if (_config.EnableSmartKattMachineSync) await ScanAndAdoptMissingAsync();
                    else await RetryPendingCsvTelegramAsync();
                }
                catch (Exception ex) { _error.Log("MachineSyncTimer", ex.Message, ex); }
            };
            _machineSyncTimer.Start();

            StartSystemResourceBannerTimer();
        }

        /// <summary>The SmartKatt sync interval in minutes (GlobalConfig SmartKattSyncInterval), at least one.</summary>
        private TimeSpan MachineSyncInterval()
        {
            try
            {
                var config = _dbManager.GetGlobalConfig();
                if (config.TryGetValue("SmartKattSyncInterval", out var text) && int.TryParse(text, out int minutes) && minutes >= 1)
                    return TimeSpan.FromMinutes(minutes);
            }
            catch { }
            return TimeSpan.FromMinutes(1);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _auditTimer?.Stop();
            _auditTimer?.Dispose();
            _machineSyncTimer?.Stop();
            _splitterUiTimer?.Stop();
            _sysStatsTimer?.Stop();
            try { _engine?.Stop(); } catch { }
            try { _mqttManager?.Stop(); } catch { }
            try { _reportScheduler?.Stop(); } catch { }
            try { _smartKattManager?.Stop(); } catch { }
            try { _qualityMonitor?.Stop(); } catch { }
            try { CsvDateConverter.Stop(); } catch { }
            try { if (_splitterService?.IsRunning == true) _splitterService.Stop(); } catch { }
        }

        /// <summary>Shows whether the engine prints: the banner text and which of Start/Stop applies.</summary>
        private void UpdateStatusUI(bool printingEnabled)
        {
            StatusText.Text = printingEnabled ? "PRINTING: ON" : "PRINTING: OFF";
            StatusText.Foreground = new SolidColorBrush(printingEnabled ? Color.FromRgb(39, 174, 96) : Color.FromRgb(192, 57, 43));
            StartEngineBtn.IsEnabled = !printingEnabled;
            StopEngineBtn.IsEnabled = printingEnabled;
        }

        /// <summary>
        /// While the sync status still shows its waiting text ("⏳"), it names the watched CSV and
        /// the time it last changed, so the bar stays current between scans.
        /// </summary>
        private void UpdateCsvScanStatus(DateTime now)
        {
            if (SmartKattSyncStatusTxt == null || !SmartKattSyncStatusTxt.Text.StartsWith("⏳")) return;
            string path = _config?.WatchFilePath;
            SmartKattSyncStatusTxt.Text = !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                ? $"⏳ {Path.GetFileName(path)} — last change {File.GetLastWriteTime(path):HH:mm:ss} (checked {now:HH:mm:ss})"
                : $"⏳ Waiting for the watch CSV (checked {now:HH:mm:ss})";
        }

        private bool IsCsvTelegramCandidate(string fileName) => QualityMonitorService.IsCsvTelegramCandidate(fileName);

        private System.Threading.Tasks.Task RetryPendingCsvTelegramAsync() => _qualityMonitor.RetryPendingCsvTelegramAsync();

        private void CleanUpExpiredSnoozes() => _qualityMonitor.CleanUpExpiredSnoozes();
    }
}
