/*
 * Loads the saved settings into the admin screen, keeps the print history grid in step with engine
 * events, and handles the admin, energy meter, CSV and PRN template actions. Almost everything is
 * read through _dbManager: GetGlobalConfig gives a key/value dictionary that LoadSettings copies
 * into the controls, and the history grid is filled from GetPrintHistoryByLine for the chosen line
 * and date. Engine callbacks can arrive off the UI thread, so they use Dispatcher.Invoke before
 * they touch PrintLogs, BareWireSpools or the overlays. PrintLogs, CsvMappings, PrintingRulesList
 * and BareWireSpools are shared collections that are cleared and refilled in place. LoadSettings
 * runs again after the admin unlock and after schema init, so it has to tolerate repeated calls.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Modbus.Device;
using MQTTnet;
using MQTTnet.Server;
using System.Text.Json;

namespace EltaTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copies every stored setting into its control from a single config read. For most keys a
        /// missing entry leaves the control as it already is, which may be the XAML default or the
        /// value from an earlier load. The MQTT block and the Telegram token instead write an
        /// explicit default. All steps share one try block, so an exception part way through leaves
        /// every later control unloaded.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                var config = _dbManager.GetGlobalConfig();

                if (config.ContainsKey("WatchFilePath"))
                {
                    WatchFilePathTxt.Text = config["WatchFilePath"];
                }
                if (config.ContainsKey("RetentionDays"))
                {
                    RetentionDaysTxt.Text = config["RetentionDays"];
                }
                if (config.ContainsKey("AutoStart"))
                {
                    AutoStartChk.IsChecked = config["AutoStart"] == "True";
                }
                if (config.ContainsKey("CsvWatchPath"))
                {
                    CsvWatchPathTxt.Text = config["CsvWatchPath"];
                }
                if (config.ContainsKey("CsvWatchEnabled"))
                {
                    CsvWatchEnabledChk.IsChecked = config["CsvWatchEnabled"] == "True";
                }

                // This runs on every reload, including after an admin unlock or a schema init, so
                // the converter can be started more than once with the same path.
                if (CsvWatchEnabledChk.IsChecked == true && !string.IsNullOrWhiteSpace(CsvWatchPathTxt.Text))
                {
                    CsvDateConverter.Start(CsvWatchPathTxt.Text);
                }

                if (config.ContainsKey("EnergyPort"))
                {
                    EnergyPortCombo.Text = config["EnergyPort"];
                }

                if (config.ContainsKey("EnergySlaveId"))
                {
                    EnergySlaveIdTxt.Text = config["EnergySlaveId"];
                }

                if (config.ContainsKey("EnergyInterval"))
                {
                    EnergyIntervalTxt.Text = config["EnergyInterval"];
                }

                if (config.ContainsKey("EnergyAutoStart"))
                {
                    EnergyAutoStartChk.IsChecked = config["EnergyAutoStart"] == "True";
                }

                if (config.ContainsKey("MeterModel"))
                {
                    EnergyModelCombo.Text = config["MeterModel"];
                }

                // SMTP & Email Reports Configuration
                if (config.ContainsKey("SmtpHost")) SmtpHostTxt.Text = config["SmtpHost"];
                if (config.ContainsKey("SmtpPort")) SmtpPortTxt.Text = config["SmtpPort"];
                if (config.ContainsKey("SmtpUser")) SmtpUserTxt.Text = config["SmtpUser"];
                if (config.ContainsKey("SmtpPass")) SmtpPassTxt.Text = config["SmtpPass"];
                if (config.ContainsKey("SmtpTo")) SmtpToTxt.Text = config["SmtpTo"];
                if (config.ContainsKey("SmtpEnabled")) SmtpEnabledChk.IsChecked = config["SmtpEnabled"] == "True";
                if (config.ContainsKey("ScreenAlertsEnabled")) ScreenAlertsEnabledChk.IsChecked = config["ScreenAlertsEnabled"] == "True";
                if (config.ContainsKey("SmtpUseTls")) SmtpUseTlsChk.IsChecked = config["SmtpUseTls"] == "True";
                if (config.ContainsKey("SmtpFromEmail")) SmtpFromEmailTxt.Text = config["SmtpFromEmail"];
                if (config.ContainsKey("SmtpFromName")) SmtpFromNameTxt.Text = config["SmtpFromName"];
                if (config.ContainsKey("SmtpCompanyName")) SmtpCompanyNameTxt.Text = config["SmtpCompanyName"];
                if (config.ContainsKey("AutoReportEnabled")) AutoReportEnabledChk.IsChecked = config["AutoReportEnabled"] == "True";
                if (config.ContainsKey("ReportSchedule")) ReportScheduleCmb.Text = config["ReportSchedule"];
                if (config.ContainsKey("ReportEmails")) ReportEmailsTxt.Text = config["ReportEmails"];

                if (config.ContainsKey("ElvalorDbName")) ElvalorDbNameTxt.Text = config["ElvalorDbName"];
                if (config.ContainsKey("ElvalorDbUser")) ElvalorDbUserTxt.Text = config["ElvalorDbUser"];
                if (config.ContainsKey("ElvalorDbPass")) ElvalorDbPassTxt.Text = config["ElvalorDbPass"];
                // This flag and the other Elvalor, SmartKatt and MQTT flags accept "1" as well as
                // "True". The earlier flags accept only "True".
                if (config.ContainsKey("ElvalorAutoCleanupEnabled")) ElvalorAutoCleanupEnabledChk.IsChecked = config["ElvalorAutoCleanupEnabled"] == "True" || config["ElvalorAutoCleanupEnabled"] == "1";
                if (config.ContainsKey("ElvalorRetentionDays")) ElvalorRetentionDaysTxt.Text = config["ElvalorRetentionDays"];

                if (config.ContainsKey("SmartKattSyncEnabled")) SmartKattSyncEnabledChk.IsChecked = config["SmartKattSyncEnabled"] == "True" || config["SmartKattSyncEnabled"] == "1";
                if (config.ContainsKey("SmartKattSyncInterval")) SmartKattSyncIntervalTxt.Text = config["SmartKattSyncInterval"];

                // MQTT settings
                if (MqttEnabledChk != null)
                {
                    // Missing MqttEnabled or MqttWebEnabled means unchecked, but a missing
                    // MqttRetain means checked. Only "True" or "1" turn a present key on.
                    MqttEnabledChk.IsChecked = config.ContainsKey("MqttEnabled") &&
                                               (config["MqttEnabled"] == "True" || config["MqttEnabled"] == "1");
                    MqttRetainChk.IsChecked = !config.ContainsKey("MqttRetain") ||
                                               config["MqttRetain"] == "True" || config["MqttRetain"] == "1";
                    MqttWebEnabledChk.IsChecked = config.ContainsKey("MqttWebEnabled") &&
                                                  (config["MqttWebEnabled"] == "True" || config["MqttWebEnabled"] == "1");

                    // Data source
                    string dataSource = config.ContainsKey("MqttDataSource") && !string.IsNullOrWhiteSpace(config["MqttDataSource"])
                        ? config["MqttDataSource"]
                        : "SqlServer";
                    // The data source is matched on the item's Tag and the mode on its Content,
                    // both ignoring case. If nothing matches, the previous selection stays. For
                    // example, a stored "sqlserver" still selects the item tagged "SqlServer".
                    foreach (ComboBoxItem item in MqttDataSourceCombo.Items)
                    {
                        if (string.Equals(item.Tag?.ToString(), dataSource, StringComparison.OrdinalIgnoreCase))
                        {
                            MqttDataSourceCombo.SelectedItem = item;
                            break;
                        }
                    }

                    // Mode
                    string mode = config.ContainsKey("MqttMode") && !string.IsNullOrWhiteSpace(config["MqttMode"])
                        ? config["MqttMode"]
                        : "Auto";
                    foreach (ComboBoxItem item in MqttModeCombo.Items)
                    {
                        if (string.Equals(item.Content?.ToString(), mode, StringComparison.OrdinalIgnoreCase))
                        {
                            MqttModeCombo.SelectedItem = item;
                            break;
                        }
                    }

                    // Text fields
                    MqttControllerIdTxt.Text = config.ContainsKey("MqttControllerId") && !string.IsNullOrWhiteSpace(config["MqttControllerId"])
                        ? config["MqttControllerId"]
                        : (Environment.MachineName + "-NI-01");
                    MqttControllerTypeTxt.Text = config.ContainsKey("MqttControllerType") && !string.IsNullOrWhiteSpace(config["MqttControllerType"])
                        ? config["MqttControllerType"]
                        : "NI-LabVIEW";
                    MqttBrokerHostTxt.Text = config.ContainsKey("MqttBrokerHost") && !string.IsNullOrWhiteSpace(config["MqttBrokerHost"])
                        ? config["MqttBrokerHost"]
                        : "127.0.0.1";
                    MqttBrokerPortTxt.Text = config.ContainsKey("MqttBrokerPort") && !string.IsNullOrWhiteSpace(config["MqttBrokerPort"])
                        ? config["MqttBrokerPort"]
                        : "1883";
                    MqttNamespaceTxt.Text = config.ContainsKey("MqttNamespace") && !string.IsNullOrWhiteSpace(config["MqttNamespace"])
                        ? config["MqttNamespace"]
                        : "elvalor";
                    MqttIntervalMsTxt.Text = config.ContainsKey("MqttIntervalMs") && !string.IsNullOrWhiteSpace(config["MqttIntervalMs"])
                        ? config["MqttIntervalMs"]
                        : "1000";
                    MqttUsernameTxt.Text = config.ContainsKey("MqttUsername") ? config["MqttUsername"] : "";
                    MqttPasswordTxt.Text = config.ContainsKey("MqttPassword") ? config["MqttPassword"] : "";
                    MqttWebPortTxt.Text = config.ContainsKey("MqttWebPort") && !string.IsNullOrWhiteSpace(config["MqttWebPort"])
                        ? config["MqttWebPort"]
                        : "8080";

                }

                // Stop Process Password & Alert
                if (config.ContainsKey("StopPassword"))
                {
                    StopPasswordTxt.Text = config["StopPassword"];
                }
                if (config.ContainsKey("StopAlertEnabled"))
                {
                    StopAlertChk.IsChecked = config["StopAlertEnabled"] == "True";
                }

                // Telegram Alert Configuration
                if (config.ContainsKey("TelegramBotToken"))
                {
                    // A blank or missing token both show the placeholder text, so the box is never
                    // left empty after a load.
                    TelegramBotTokenTxt.Text = string.IsNullOrWhiteSpace(config["TelegramBotToken"]) 
                        ? "YOUR_TELEGRAM_BOT_TOKEN" 
                        : config["TelegramBotToken"];
                }
                else
                {
                    TelegramBotTokenTxt.Text = "YOUR_TELEGRAM_BOT_TOKEN";
                }
                if (config.ContainsKey("TelegramMachineName")) TelegramMachineNameTxt.Text = config["TelegramMachineName"];
                if (config.ContainsKey("TelegramDayChatId")) TelegramDayChatIdTxt.Text = config["TelegramDayChatId"];
                if (config.ContainsKey("TelegramNightChatId")) TelegramNightChatIdTxt.Text = config["TelegramNightChatId"];
                if (config.ContainsKey("TelegramDayStart")) TelegramDayStartTxt.Text = config["TelegramDayStart"];
                if (config.ContainsKey("TelegramDayEnd")) TelegramDayEndTxt.Text = config["TelegramDayEnd"];
                if (config.ContainsKey("TelegramNightStart")) TelegramNightStartTxt.Text = config["TelegramNightStart"];
                if (config.ContainsKey("TelegramNightEnd")) TelegramNightEndTxt.Text = config["TelegramNightEnd"];
                if (config.ContainsKey("TelegramAlertEnabled")) TelegramAlertEnabledChk.IsChecked = config["TelegramAlertEnabled"] == "True";
                if (config.ContainsKey("TelegramEmailAlertEnabled")) TelegramEmailAlertEnabledChk.IsChecked = config["TelegramEmailAlertEnabled"] == "True";


                // Quality Alert Rules
                QualityAlertRulesGrid.ItemsSource = _dbManager.GetQualityAlertRules();

                // Load Printer Names
                PrinterNameCombo.Items.Clear();
                // The list is rebuilt from the printers installed now. A saved printer that is no
                // longer installed is left unselected, not added.
                foreach (string printerName in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    PrinterNameCombo.Items.Add(printerName);
                }

                if (config.ContainsKey("TargetPrinterName"))
                {
                    string savedPrinter = config["TargetPrinterName"];
                    if (PrinterNameCombo.Items.Contains(savedPrinter))
                    {
                        PrinterNameCombo.SelectedItem = savedPrinter;
                    }
                }

                if (config.ContainsKey("LabelTemplateContent"))
                {
                    _loadedPrnContent = config["LabelTemplateContent"];
                    // The preview and status labels both depend only on whether the stored
                    // template text is blank. The RGB pair below is the same one used elsewhere in
                    // this file for failure states.
                    PrnPreviewTxt.Text = string.IsNullOrWhiteSpace(_loadedPrnContent) ? "No file uploaded" : "PRN Template Loaded";
                    
                    if (string.IsNullOrWhiteSpace(_loadedPrnContent))
                    {
                        PrnStatusTxt.Text = "PRN File: Not Loaded";
                        PrnStatusTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 76, 60));
                    }
                    else
                    {
                        PrnStatusTxt.Text = "PRN File: Loaded";
                        PrnStatusTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 174, 96));
                    }
                }

                // Load CSV Mappings
                var mappings = _dbManager.GetCsvMappings();
                // These collections are cleared and refilled in place, so any binding that holds
                // the same instance sees the new rows.
                CsvMappings.Clear();
                foreach (var m in mappings)
                {
                    CsvMappings.Add(m);
                }
                MappingsGrid.ItemsSource = CsvMappings;

                // Load Printing Rules
                var rules = _dbManager.GetPrintingRules();
                PrintingRulesList.Clear();
                foreach (var r in rules)
                {
                    PrintingRulesList.Add(r);
                }
                RulesGrid.ItemsSource = PrintingRulesList;

                if (config.ContainsKey("RuleDefaultOutput"))
                {
                    RuleDefaultOutputTxt.Text = config["RuleDefaultOutput"];
                }
                else
                {
                    RuleDefaultOutputTxt.Text = "";
                }

                // Load Line Filter Options
                LoadDistinctLines();
            }
            catch (Exception ex)
            {
                // Suppress on startup (before the engine exists) as DB may not be reachable yet;
                // later loads, after the admin password, tell the user.
                if (_engine != null) MessageBox.Show("Settings could not be loaded: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the line filter with the lines from the database, preceded by "All Lines".
        /// RefreshHistoryGrid and the print-job handler both treat "All Lines" as "no line filter".
        /// On failure the combo keeps its previous items.
        /// </summary>
        private void LoadDistinctLines()
        {
            try
            {
                var lines = _dbManager.GetDistinctLines();
                lines.Insert(0, "All Lines"); // Add option to show everything
                LineFilterCombo.ItemsSource = lines;
            }
            catch (Exception)
            {
                // Suppress on startup
            }
        }

        /// <summary>
        /// Uses the picker's date, or today when none is chosen. The history grid is reloaded only
        /// when at least one record was inserted.
        /// </summary>
        private void ScanMissingBtn_Click(object sender, RoutedEventArgs e)
        {
            DateTime targetDate = HistoryDatePicker?.SelectedDate ?? DateTime.Today;
            int count = _dbManager.ScanAndInsertMissingRecords(targetDate);
            if (count > 0)
            {
                MessageBox.Show($"Found and imported {count} missing records for {targetDate.ToShortDateString()}.", "Scan Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshHistoryGrid();
            }
            else
            {
                MessageBox.Show($"No missing records found for {targetDate.ToShortDateString()}.", "Scan Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RefreshLinesBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadDistinctLines();
        }

        private void LineFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshHistoryGrid();
        }

        private void HistoryDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshHistoryGrid();
        }

        /// <summary>
        /// A null combo selection is treated as "All Lines". The date passed to the database stays
        /// null when none is picked, but the header shows today in that case. The spool count comes
        /// from the returned list, not from PrintLogs. Errors are swallowed, so the grid can keep
        /// showing the previous rows.
        /// </summary>
        private void RefreshHistoryGrid()
        {
            string selectedLine = LineFilterCombo.SelectedItem as string ?? "All Lines";
            DateTime? selectedDate = HistoryDatePicker?.SelectedDate;

            if (HistoryDateDisplayTxt != null)
            {
                DateTime displayDate = selectedDate ?? DateTime.Today;
                HistoryDateDisplayTxt.Text = "Date: " + displayDate.ToString("dddd, MMMM d, yyyy");
            }

            try
            {
                var logs = _dbManager.GetPrintHistoryByLine(selectedLine, selectedDate);
                PrintLogs.Clear();
                foreach (var log in logs)
                {
                    PrintLogs.Add(log);
                }

                if (DailySpoolCountTxt != null)
                {
                    DailySpoolCountTxt.Text = $"Spools: {logs.Count}";
                }
            }
            catch (Exception)
            {
                // Suppress UI refresh errors
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the engine's thread until the stop, the refresh and the overlay
        /// have run on the UI thread.
        /// </summary>
        private void Engine_OnPrinterError(object sender, string errorMessage)
        {
            // Must run on UI thread
            Dispatcher.Invoke(() =>
            {
                StopEngine_Click(null, null);
                RefreshHistoryGrid(); // Refresh logs to reflect Failed status

                var config = _dbManager.GetGlobalConfig();
                // The config is read again here, and a missing ScreenAlertsEnabled key counts as
                // enabled, so the overlay shows unless the key is present and not "True".
                if (!config.ContainsKey("ScreenAlertsEnabled") || config["ScreenAlertsEnabled"] == "True")
                {
                    ErrorOverlayMessageTxt.Text = errorMessage;
                    ErrorOverlay.Visibility = Visibility.Visible;
                }
            });
        }

        private void CloseErrorOverlay_Click(object sender, RoutedEventArgs e)
        {
            ErrorOverlay.Visibility = Visibility.Collapsed;
        }

        private void RetryPrinting_Click(object sender, RoutedEventArgs e)
        {
            ErrorOverlay.Visibility = Visibility.Collapsed;
            StartEngine_Click(null, null);
        }

        /// <summary>
        /// Adds the finished job to the top of the visible history only when it belongs to the
        /// current view.
        /// </summary>
        private void Engine_OnPrintJobCompleted(string filename, string lineName, string coilNo, string spoolId, string status, string prnContent)
        {
            // Must run on UI thread
            Dispatcher.Invoke(() =>
            {
                string selectedLine = LineFilterCombo.SelectedItem?.ToString();
                DateTime? selectedDate = HistoryDatePicker?.SelectedDate;

                // Safety Guard: If viewing a past date, jump to current date
                if (selectedDate.HasValue && selectedDate.Value.Date < DateTime.Now.Date)
                {
                    if (HistoryDatePicker != null)
                    {
                        HistoryDatePicker.SelectedDate = DateTime.Now.Date;
                    }
                    return;
                }

                // A null or empty selection matches any line, just like "All Lines". Here the
                // selection goes through ToString, while RefreshHistoryGrid uses an "as string"
                // cast.
                bool lineMatches = string.IsNullOrEmpty(selectedLine) || 
                                   selectedLine == "All Lines" || 
                                   selectedLine == lineName;

                // Show all captured spools for the current date (regardless of printing success or marking)
                bool dateMatches = !selectedDate.HasValue || 
                                   selectedDate.Value.Date == DateTime.Now.Date;

                if (lineMatches && dateMatches)
                {
                    // Remove duplicate if this spool was already logged (e.g. failed then retried)
                    var existing = PrintLogs.FirstOrDefault(x => x.SpoolId == spoolId);
                    if (existing != null)
                    {
                        PrintLogs.Remove(existing);
                    }

                    var newEntry = new LogEntryData
                    {
                        Timestamp = DateTime.Now,
                        LineName = lineName,
                        SpoolId = spoolId,
                        Status = status,
                        PrnContent = prnContent
                    };
                    PrintLogs.Insert(0, newEntry);

                    if (DailySpoolCountTxt != null)
                    {
                        // This count is taken from PrintLogs after the insert. RefreshHistoryGrid
                        // instead counts the rows returned by the database.
                        DailySpoolCountTxt.Text = $"Spools: {PrintLogs.Count}";
                    }
                }
            });
        }


        /// <summary>
        /// Updates the on-screen list synchronously on the UI thread first, then saves to the
        /// database on the calling thread.
        /// </summary>
        private void Engine_OnBareWireDetected(string date, string time, string spoolId)
        {
            // Must run on UI thread
            Dispatcher.Invoke(() =>
            {
                BareWireSpools.Insert(0, new BareWireSpool { Date = date, Time = time, SpoolId = spoolId });
                // The list is capped at 50 entries: the 51st insert drops the oldest row at the
                // end.
                if (BareWireSpools.Count > 50)
                {
                    BareWireSpools.RemoveAt(BareWireSpools.Count - 1);
                }
            });

            // Save to database
            try
            {
                // A failed save only writes to the console, so the row stays in the on-screen list
                // even though it was never stored.
                _dbManager.SaveBareWireLog(date, time, spoolId);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving Bare Wire log: " + ex.Message);
            }
        }

        private void UnlockAdminBtn_Click(object sender, RoutedEventArgs e)
        {
            PasswordDialog pwdDialog = new PasswordDialog();
            pwdDialog.Owner = this;
            if (pwdDialog.ShowDialog() == true)
            {
                var config = _dbManager.GetGlobalConfig();
                // The password is read fresh from config on each attempt, and a built-in default
                // applies when no AdminPassword key exists.
                string correctPassword = config.ContainsKey("AdminPassword") ? config["AdminPassword"] : "admin";

                if (pwdDialog.Password == correctPassword)
                {
                    AdminModalOverlay.Visibility = Visibility.Visible;
                    EnableSettingsNavigation();
                    // Reloading here, after the engine exists, means a load failure is now
                    // reported to the user.
                    LoadSettings();
                }
                else
                {
                    MessageBox.Show("Incorrect Password", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void CloseAdminBtn_Click(object sender, RoutedEventArgs e)
        {
            AdminModalOverlay.Visibility = Visibility.Collapsed;
        }

        private void OpenLineConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, and its result is not used.
            LineConfigDialog lineDialog = new LineConfigDialog(_dbManager);
            lineDialog.ShowDialog();
        }

        private void OpenEnergyMeterBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Show is modeless, so each click opens another dashboard instance. The message
                // box shows the full exception text, including the stack trace.
                EnergyMeterDashboard dash = new EnergyMeterDashboard(_dbManager);
                dash.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Crash opening Energy Dashboard:\n" + ex.ToString(), "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EnergyPortCombo_DropDownOpened(object sender, EventArgs e)
        {
            // Replacing ItemsSource can reset the combo's text, so the typed or saved port is put
            // back afterwards. This keeps a port name that is not in the current list.
            string currentText = EnergyPortCombo.Text;
            EnergyPortCombo.ItemsSource = SerialPort.GetPortNames();
            EnergyPortCombo.Text = currentText;
        }

        private async void TestEnergyConnection_Click(object sender, RoutedEventArgs e)
        {
            ConnectionStatusTxt.Text = "Testing...";
            ConnectionStatusTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 196, 15));

            try
            {
                string port = EnergyPortCombo.Text;
                // A slave id that is not an integer stops the test before any port is opened.
                if (!int.TryParse(EnergySlaveIdTxt.Text, out int slaveId))
                {
                    ConnectionStatusTxt.Text = "Invalid Slave ID";
                    ConnectionStatusTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 76, 60));
                    return;
                }

                using (SerialPort sp = new SerialPort(port))
                {
                    // The line settings are fixed here, 9600 baud with 8 data bits, no parity and
                    // one stop bit. They are not read from config.
                    sp.BaudRate = 9600;
                    sp.DataBits = 8;
                    sp.Parity = Parity.None;
                    sp.StopBits = StopBits.One;

                    sp.Open();

                    var master = ModbusSerialMaster.CreateRtu(sp);
                    // A read that gets no reply within 2000 ms throws, and the catch below reports
                    // it as "Failed ✘".
                    master.Transport.ReadTimeout = 2000;

                    // Try to read 1 register at address 0
                    var result = master.ReadInputRegisters((byte)slaveId, 0, 1);

                    ConnectionStatusTxt.Text = "Connected ✔";
                    ConnectionStatusTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 204, 113));
                }
            }
            catch (Exception)
            {
                ConnectionStatusTxt.Text = "Failed ✘";
                ConnectionStatusTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 76, 60));
            }
        }

        private void RefreshDataGridColumns()
        {
        }

        private void InitDb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _dbManager.InitializeDatabaseSchema();
                MessageBox.Show("Database schema initialized successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // Settings are reloaded so the controls reflect whatever the new schema holds.
                LoadSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error initializing database: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BrowseFileBtn_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == true)
            {
                WatchFilePathTxt.Text = openFileDialog.FileName;
            }
        }

        private void BrowseCsvWatchBtn_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowser.Description = "Select the folder containing the CSV files";
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                CsvWatchPathTxt.Text = folderBrowser.SelectedPath;
            }
        }

        private void SaveCsvSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // The settings are stored before the converter is started or stopped, so the saved
            // state and the running state change together.
            _dbManager.UpdateCsvWatchConfig(
                CsvWatchPathTxt.Text,
                CsvWatchEnabledChk.IsChecked == true
            );

            if (CsvWatchEnabledChk.IsChecked == true)
            {
                CsvDateConverter.Start(CsvWatchPathTxt.Text);
            }
            else
            {
                CsvDateConverter.Stop();
            }

            MessageBox.Show("CSV Settings saved successfully!", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void FixExistingCsvBtn_Click(object sender, RoutedEventArgs e)
        {
            string watchPath = CsvWatchPathTxt.Text;
            if (string.IsNullOrWhiteSpace(watchPath) || !System.IO.Directory.Exists(watchPath))
            {
                MessageBox.Show("Please enter a valid directory path first.", "Invalid Path", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabling the button stops a second scan from starting while this one runs. The
            // finally block restores the button even if the scan throws.
            FixExistingCsvBtn.IsEnabled = false;
            FixExistingCsvBtn.Content = "Scanning files...";

            // The Progress instance is created on the UI thread, so each reported message is
            // posted back there and can update the button content directly.
            var progress = new Progress<string>(message =>
            {
                FixExistingCsvBtn.Content = message;
            });

            try
            {
                int totalConverted = await CsvDateConverter.ScanExistingFilesAsync(watchPath, progress);
                MessageBox.Show($"Successfully scanned the folder.\nConverted {totalConverted} file(s) to dd/MM/yyyy format.", 
                    "Scan Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred during scanning: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                FixExistingCsvBtn.IsEnabled = true;
                FixExistingCsvBtn.Content = "Fix All Existing Files Now";
            }
        }

        private void UploadPrnBtn_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "PRN Files (*.prn)|*.prn|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The whole file is read into memory, kept in _loadedPrnContent and stored in
                    // the database before the engine restart.
                    _loadedPrnContent = File.ReadAllText(openFileDialog.FileName);
                    _dbManager.UpdatePrnTemplate(_loadedPrnContent);
                    
                    // Restart engine
                    _engine.Stop();
                    _engine.Start();

                    PrnPreviewTxt.Text = "PRN Template Loaded";
                    PrnStatusTxt.Text = "PRN File: Loaded";
                    PrnStatusTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 174, 96));

                    MessageBox.Show("PRN Template uploaded and saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error reading PRN file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
