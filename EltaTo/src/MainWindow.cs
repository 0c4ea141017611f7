/*
 * Handles the window's operator actions and status displays. Dragging the stop slider to the top
 * stops printing, after a password check if one is set. A count of failed attempts that reaches
 * five blocks further stops, and each outcome can trigger an alert email. Log entries can be
 * reprinted from their saved PRN text or from one rebuilt out of the loaded template. Storage
 * sizing and database cleanup read their inputs on the UI thread, run on pool threads, then write
 * results back through Dispatcher. MQTT snapshots update a status panel and a banner pill, which
 * compares message counts between calls to pulse on new traffic.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using EltaTo.Services;
using Brushes = System.Windows.Media.Brushes;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;


namespace EltaTo
{
    // =========================================================================
    // 2. 闄愬埗婊戞潌 (Stop Slider) 鐨勪簨浠跺鐞?
    // =========================================================================
    public partial class MainWindow : Window
    {
        private void StopSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null check covers the event firing while the window is still being built, before
            // the named slider field is set. Only a value of 99 or more counts as a stop request;
            // lower values are ordinary dragging.
            if (FrontStopSlider != null && FrontStopSlider.Value >= 99)
            {
                // Setting the value raises ValueChanged again, but 0 is below 99, so that nested
                // call does nothing.
                FrontStopSlider.Value = 0; // 寮瑰洖婊戣酱
                
                var config = _dbManager.GetGlobalConfig();
                // A missing StopPassword key gives an empty password, and the branch below then
                // stops without asking.
                string pwd = config.ContainsKey("StopPassword") ? config["StopPassword"] : "";
                // Only the exact text "True" turns alerts on; "true" or a missing key leaves them
                // off.
                bool alertOn = config.ContainsKey("StopAlertEnabled") && config["StopAlertEnabled"] == "True";

                // The lock check comes before the password check, so after five failures even the
                // no-password path is blocked. In this method the counter goes back to zero only
                // on a correct password.
                if (_failedStopAttempts >= 5)
                {
                    MessageBox.Show("Maximum failed stop attempts reached. The slider is locked. Please restart the application to try again.", "Locked", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // With no password set, the stop runs at once and the failure counter is not
                // touched.
                if (string.IsNullOrEmpty(pwd))
                {
                    // 鏃犲瘑鐮佺洿鎺ュ仠姝?
                    StopEngine_Click(null, null);
                    if (alertOn)
                    {
                        SendStopAlertEmailAsync("Printing STOPPED (No password required).");
                    }
                }
                else
                {
                    // 鏈夊瘑鐮侊紝寮瑰嚭瀵嗙爜鎵撳瓧妗?
                    string input = ShowPasswordDialog();
                    // A null return means the dialog was cancelled or closed; that is not counted
                    // as a failed attempt.
                    if (input != null)
                    {
                        // An empty string from OK with nothing typed is not null, so it is
                        // compared here and counts as a wrong password when one is set.
                        if (input == pwd)
                        {
                            _failedStopAttempts = 0;
                            StopEngine_Click(null, null);
                            if (alertOn)
                            {
                                SendStopAlertEmailAsync("Printing STOPPED (Correct Password).");
                            }
                        }
                        else
                        {
                            // Example: with the count at 4, a wrong entry makes it 5, shows
                            // "Attempt 5 of 5", sends the alert if enabled, then shows the lock
                            // message below.
                            _failedStopAttempts++;
                            MessageBox.Show($"Incorrect password. Attempt {_failedStopAttempts} of 5.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            if (alertOn)
                            {
                                SendStopAlertEmailAsync($"Printing STOP ATTEMPTED - Wrong Password (Attempt {_failedStopAttempts} of 5).");
                            }
                            if (_failedStopAttempts >= 5)
                            {
                                MessageBox.Show("Maximum failed attempts reached. Slider is locked.", "Locked", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a modal password prompt in code and returns the typed text, or null if the user
        /// did not press OK.
        /// </summary>
        private string ShowPasswordDialog()
        {
            Window dialog = new Window
            {
                Title = "Enter Stop Password",
                Width = 350,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(238, 242, 246)),
                WindowStyle = WindowStyle.ToolWindow
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "Password required to stop printing:", Margin = new Thickness(0, 0, 0, 10), FontWeight = FontWeights.Bold });

            PasswordBox pwdBox = new PasswordBox { Height = 30, Margin = new Thickness(0, 0, 0, 15) };
            panel.Children.Add(pwdBox);

            StackPanel btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Button okBtn = new Button { Content = "OK", Width = 80, Height = 30, Margin = new Thickness(0, 0, 10, 0), IsDefault = true };
            Button cancelBtn = new Button { Content = "Cancel", Width = 80, Height = 30, IsCancel = true };

            // Only the OK handler assigns result, so Cancel (IsCancel sets DialogResult to false)
            // and closing the window both leave it null.
            string result = null;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            okBtn.Click += (s, e) => { result = pwdBox.Password; dialog.DialogResult = true; };

            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            panel.Children.Add(btnPanel);

            dialog.Content = panel;
            pwdBox.Focus();

            // ShowDialog blocks here until the dialog closes, so the caller gets the password
            // synchronously.
            return dialog.ShowDialog() == true ? result : null;
        }

        /// <summary>
        /// Declared async void so callers can fire it without waiting. Nothing is returned to them,
        /// so every failure has to be handled inside.
        /// </summary>
        private async void SendStopAlertEmailAsync(string actionText)
        {
            try
            {
                // There are two gates. The caller checks StopAlertEnabled and the mailer checks
                // SmtpEnabled, so both have to be "True", with exact case, before a mail is sent.
                string subject = "鈿狅笍 ELVAZO-Print Station Alert - " + Environment.MachineName;
                // The body repeats the subject and adds local time, machine name and Windows user,
                // so the alert identifies the station.
                string body = $@"
Subject: {subject}

Action: {actionText}
Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}
PC Name: {Environment.MachineName}
Windows User: {Environment.UserName}
";
                await _mailer.SendEmailAsync(subject, body);
            }
            catch (Exception ex)
            {
                // The catch keeps an exception from escaping the async void method, where it would
                // be raised on the synchronization context instead of reaching a caller.
                Dispatcher.Invoke(() => Console.WriteLine("Failed to send stop alert email: " + ex.Message));
            }
        }

        /// <summary>
        /// Runs in the tunnelling phase on mouse release and snaps any slider back to 0. A stop
        /// therefore only triggers if the value reached 99 during the drag.
        /// </summary>
        private void Slider_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Slider slider)
            {
                slider.Value = 0; // 鍙栨秷鏃跺脊鍥炲湪鍘熸潵鐨勪綅缃?
            }
        }

        /// <summary>
        /// The button's Tag carries the log entry. Buttons without a LogEntryData tag are ignored.
        /// </summary>
        private void ReprintBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is LogEntryData entry)
            {
                // Saved PRN text is printed as-is. Only entries without it are rebuilt from the
                // current template.
                string contentToPrint = entry.PrnContent;

                if (string.IsNullOrWhiteSpace(contentToPrint))
                {
                    if (string.IsNullOrWhiteSpace(_loadedPrnContent))
                    {
                        MessageBox.Show("This old record has no saved PRN content, and there is no PRN template currently loaded to recreate it. Please load a PRN file first in the Admin settings.", "Cannot Reprint Old Record", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Reconstruct the old PRN from the currently loaded template
                    contentToPrint = _loadedPrnContent;

                    // Replace Spool ID
                    var mappings = _dbManager.GetCsvMappings();
                    // FirstOrDefault uses the first mapping flagged as spool identifier; if none
                    // is flagged, spool placeholders stay in the text.
                    CsvMapping spoolMap = mappings.FirstOrDefault(m => m.IsSpoolIdentifier);
                    if (spoolMap != null)
                    {
                        // Placeholders take the form #ColumnName# and match without regard to
                        // case. Example: a spool column "SpoolNo" replaces "#spoolno#" or
                        // "#SPOOLNO#" with the entry's SpoolId.
                        contentToPrint = contentToPrint.Replace("#" + spoolMap.ColumnName + "#", entry.SpoolId, StringComparison.OrdinalIgnoreCase);
                    }

                    // Replace Line Identifier
                    CsvMapping lineMap = mappings.FirstOrDefault(m => m.IsLineIdentifier);
                    if (lineMap != null)
                    {
                        contentToPrint = contentToPrint.Replace("#" + lineMap.ColumnName + "#", entry.LineName, StringComparison.OrdinalIgnoreCase);
                    }

                    // Replace Line Parameters
                    var lineParams = _dbManager.FetchRowByLineName(entry.LineName);
                    foreach (var kvp in lineParams)
                    {
                        // A null parameter value becomes an empty string, which removes the
                        // placeholder from the output.
                        contentToPrint = contentToPrint.Replace("#" + kvp.Key + "#", kvp.Value ?? "", StringComparison.OrdinalIgnoreCase);
                    }
                }

                // The printer chosen in the combo box wins. TargetPrinterName from the global
                // config is used only when nothing is selected.
                string targetPrinter = PrinterNameCombo.SelectedItem?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(targetPrinter))
                {
                    var globalConfig = _dbManager.GetGlobalConfig();
                    if (globalConfig.ContainsKey("TargetPrinterName"))
                        targetPrinter = globalConfig["TargetPrinterName"];
                }

                if (string.IsNullOrWhiteSpace(targetPrinter))
                {
                    MessageBox.Show("No target printer configured.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try
                {
                    // The PRN text goes to the printer as raw data. A false return and a thrown
                    // exception are reported with separate messages.
                    bool success = RawPrinterHelper.SendStringToPrinter(targetPrinter, contentToPrint);
                    if (success)
                    {
                        MessageBox.Show($"Reprint job sent to printer.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show($"Failed to send reprint to printer. Please check printer connection.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error sending reprint: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void RefreshStorageSizes_Click(object sender, RoutedEventArgs e)
        {
            // Returns before the sizes are known; the labels update later from the background
            // task.
            RefreshStorageSizes();
        }

        /// <summary>
        /// This returns immediately. The size queries run on a pool thread and
        /// the results are pushed back to the UI through Dispatcher.
        /// </summary>
        private void RefreshStorageSizes()
        {
            // Called on the UI thread, Invoke runs this inline, so the "Checking" text shows
            // before the background work starts.
            Dispatcher.Invoke(() => StorageLastCheckedTxt.Text = "Checking storage...");
            
            Task.Run(() =>
            {
                string elvalorDb = "";
                string elvalorUser = "";
                string elvalorPass = "";
                // WPF controls can only be read on their owning thread, so the credential boxes
                // are copied into locals through Dispatcher before the queries run. A missing box
                // yields null.
                Dispatcher.Invoke(() =>
                {
                    elvalorDb = ElvalorDbNameTxt?.Text;
                    elvalorUser = ElvalorDbUserTxt?.Text;
                    elvalorPass = ElvalorDbPassTxt?.Text;
                });

                // Both size queries run on the pool thread; the UI does not wait on them.
                DatabaseStorageInfo elvalorInfo = _dbManager.GetElvalorStorageInfo(elvalorDb, elvalorUser, elvalorPass);
                DatabaseStorageInfo elvazoInfo = _dbManager.GetElvazoStorageInfo();

                // All control updates are sent back to the UI thread in one Invoke once both
                // queries have returned.
                Dispatcher.Invoke(() =>
                {
                    // 1. Elvalor DB
                    ElvalorDbNameDisplay.Text = elvalorInfo.DatabaseName;
                    ElvalorTotalSizeTxt.Text = $"{elvalorInfo.TotalSizeMB:F1} MB";
                    ElvalorBreakdownTxt.Text = $"Data: {elvalorInfo.DataSizeMB:F1} MB | Log: {elvalorInfo.LogSizeMB:F1} MB";
                    // Connected shows green text on a pale green badge; offline shows red text on
                    // a pale red badge.
                    ElvalorStatusTxt.Text = elvalorInfo.IsConnected ? "Connected" : "Offline";
                    ElvalorStatusBadge.Background = new SolidColorBrush(elvalorInfo.IsConnected ? Color.FromRgb(232, 248, 245) : Color.FromRgb(253, 237, 236));
                    ElvalorStatusTxt.Foreground = new SolidColorBrush(elvalorInfo.IsConnected ? Color.FromRgb(39, 174, 96) : Color.FromRgb(231, 76, 60));

                    // 2. ELVAZO DB
                    ElvazoTotalSizeTxt.Text = $"{elvazoInfo.TotalSizeMB:F1} MB";
                    ElvazoBreakdownTxt.Text = $"Data: {elvazoInfo.DataSizeMB:F1} MB | Log: {elvazoInfo.LogSizeMB:F1} MB";
                    ElvazoStatusTxt.Text = elvazoInfo.IsConnected ? "Connected" : "Offline";
                    ElvazoStatusBadge.Background = new SolidColorBrush(elvazoInfo.IsConnected ? Color.FromRgb(232, 248, 245) : Color.FromRgb(253, 237, 236));
                    ElvazoStatusTxt.Foreground = new SolidColorBrush(elvazoInfo.IsConnected ? Color.FromRgb(39, 174, 96) : Color.FromRgb(231, 76, 60));

                    // 3. Drive Storage
                    DriveTitleTxt.Text = "💽 Drive Storage (" + elvalorInfo.DriveLetter + ")";
                    DriveFreeTxt.Text = $"{elvalorInfo.DriveFreeGB:F1} GB Free";
                    DriveCapacityTxt.Text = $"of {elvalorInfo.DriveTotalGB:F1} GB Total ({elvalorInfo.DriveUsedPercent:F1}% Used)";
                    DriveUsedPercentTxt.Text = $"{elvalorInfo.DriveUsedPercent:F1}% Used";
                    DriveProgressBar.Value = elvalorInfo.DriveUsedPercent;

                    StorageLastCheckedTxt.Text = $"Checked: {DateTime.Now:HH:mm:ss}";
                });
            });
        }

        /// <summary>
        /// The flag does two jobs: true marks the run as a manual action and shows a result message
        /// box; false labels it as the scheduled nightly run and stays silent.
        /// </summary>
        private void RunDatabaseCleanupUI(bool showSuccessMsg = false)
        {
            // Text that is not a number keeps the default of 90 days.
            int elvalorRetention = 90;
            string elvalorDb = "";
            string elvalorUser = "";
            string elvalorPass = "";

            // The status text and the cleanup inputs are handled on the UI thread. Invoke finishes
            // before Task.Run starts, so the locals are filled by then.
            Dispatcher.Invoke(() =>
            {
                CleanupStatusTxt.Text = "Cleaning & shrinking in progress...";
                CleanupStatusDot.Fill = new SolidColorBrush(Colors.Orange);
                
                // A number such as "30" sets 30 days; "abc" leaves 90. Zero or a negative number
                // is passed on as parsed.
                if (int.TryParse(ElvalorRetentionDaysTxt.Text, out int days)) elvalorRetention = days;
                elvalorDb = ElvalorDbNameTxt?.Text;
                elvalorUser = ElvalorDbUserTxt?.Text;
                elvalorPass = ElvalorDbPassTxt?.Text;
            });

            Task.Run(() =>
            {
                // The Elvalor retention comes from the text box, while the ELVAZO retention is
                // fixed at 90 days here.
                CleanupExecutionReport report = _dbManager.ExecuteDetailedCleanup(
                    elvalorRetention,
                    elvazoRetentionDays: 90,
                    elvalorDbName: elvalorDb,
                    elvalorUser: elvalorUser,
                    elvalorPass: elvalorPass,
                    triggerSource: showSuccessMsg ? "Manual Action" : "Scheduled Nightly"
                );

                // Any failure in the secondary cleanup is swallowed, and a null manager is
                // skipped, so the report below is still shown.
                try
                {
                    _smartKattManager?.RunNightlyCleanup();
                }
                catch { }

                Dispatcher.Invoke(() =>
                {
                    // The last-run time is written for both success and failure.
                    LastCleanupTimeTxt.Text = report.ExecutionTime.ToString("yyyy-MM-dd HH:mm:ss");

                    if (report.Success)
                    {
                        CleanupStatusTxt.Text = "Completed: " + report.ExecutionTime.ToString("g");
                        CleanupStatusDot.Fill = new SolidColorBrush(Colors.LimeGreen);
                        CleanupStatusTxt.ToolTip = "Cleanup successful";

                        // Update Audit Comparison Panel
                        AuditElvalorBeforeTxt.Text = $"{report.BeforeElvalor.TotalSizeMB:F1} MB";
                        AuditElvalorAfterTxt.Text = $"{report.AfterElvalor.TotalSizeMB:F1} MB";
                        // Example: 12.34 MB reclaimed shows "-12.3 MB Freed". Zero or a negative
                        // figure shows the no-change text.
                        AuditElvalorChangeTxt.Text = report.ReclaimedElvalorMB > 0 ? $"-{report.ReclaimedElvalorMB:F1} MB Freed" : "0 MB (Clean)";

                        AuditElvazoBeforeTxt.Text = $"{report.BeforeElvazo.TotalSizeMB:F1} MB";
                        AuditElvazoAfterTxt.Text = $"{report.AfterElvazo.TotalSizeMB:F1} MB";
                        AuditElvazoChangeTxt.Text = report.ReclaimedElvazoMB > 0 ? $"-{report.ReclaimedElvazoMB:F1} MB Freed" : "0 MB";

                        AuditDriveBeforeTxt.Text = $"{report.BeforeElvalor.DriveFreeGB:F2} GB Free";
                        AuditDriveAfterTxt.Text = $"{report.AfterElvalor.DriveFreeGB:F2} GB Free";
                        // A positive gain shows the increase; otherwise the label shows the free
                        // space after cleanup.
                        if (report.DriveFreeGainedGB > 0)
                        {
                            AuditDriveChangeTxt.Text = $"+{report.DriveFreeGainedGB:F2} GB Free Space";
                        }
                        else
                        {
                            AuditDriveChangeTxt.Text = $"{report.AfterElvalor.DriveFreeGB:F2} GB Available";
                        }

                        // Space freed badge
                        if (report.TotalReclaimedMB > 0)
                        {
                            SpaceFreedBadgeTxt.Text = $"🎉 +{report.TotalReclaimedMB:F1} MB Reclaimed!";
                            SpaceFreedBadge.Visibility = Visibility.Visible;
                        }

                        // Update Header panels
                        ElvalorTotalSizeTxt.Text = $"{report.AfterElvalor.TotalSizeMB:F1} MB";
                        ElvalorBreakdownTxt.Text = $"Data: {report.AfterElvalor.DataSizeMB:F1} MB | Log: {report.AfterElvalor.LogSizeMB:F1} MB";

                        ElvazoTotalSizeTxt.Text = $"{report.AfterElvazo.TotalSizeMB:F1} MB";
                        ElvazoBreakdownTxt.Text = $"Data: {report.AfterElvazo.DataSizeMB:F1} MB | Log: {report.AfterElvazo.LogSizeMB:F1} MB";

                        DriveFreeTxt.Text = $"{report.AfterElvalor.DriveFreeGB:F1} GB Free";
                        DriveProgressBar.Value = report.AfterElvalor.DriveUsedPercent;
                        DriveUsedPercentTxt.Text = $"{report.AfterElvalor.DriveUsedPercent:F1}% Used";

                        // Log tail reload
                        CleanupLogTxt.Text = DatabaseStorageHelper.ReadRecentLogEntries(150);
                        CleanupLogTxt.ScrollToEnd();

                        // Scheduled runs skip the message box so that no modal window waits for a
                        // click.
                        if (showSuccessMsg)
                        {
                            string msg = $"Database cleanup and shrink completed successfully!\n\n" +
                                         $"• Elvalor DB Size: {report.BeforeElvalor.TotalSizeMB:F1} MB ➔ {report.AfterElvalor.TotalSizeMB:F1} MB\n" +
                                         $"• Space Reclaimed: {report.ReclaimedElvalorMB:F1} MB\n" +
                                         $"• Storage Drive Free: {report.AfterElvalor.DriveFreeGB:F2} GB\n\n" +
                                         $"Full audit details saved to logs\\Cleanup_History.log";
                            MessageBox.Show(msg, "Cleanup Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    else
                    {
                        CleanupStatusTxt.Text = "Failed: " + report.Message;
                        CleanupStatusDot.Fill = new SolidColorBrush(Colors.Red);
                        CleanupStatusTxt.ToolTip = report.Message;

                        CleanupLogTxt.Text = DatabaseStorageHelper.ReadRecentLogEntries(150);
                        CleanupLogTxt.ScrollToEnd();

                        if (showSuccessMsg)
                        {
                            MessageBox.Show("Cleanup error: " + report.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                });
            });
        }

        private void ElvalorCleanNowBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is deleted unless the user confirms. Yes starts a manual run that reports
            // its result in a message box.
            var res = MessageBox.Show("Are you sure you want to clean up old database records now?\n\n" +
                                      "This action will:\n" +
                                      "1. Measure and record database & drive sizes before cleanup\n" +
                                      "2. Delete aged production records beyond the retention period\n" +
                                      "3. Shrink MDF & LDF files to recover free disk space\n" +
                                      "4. Measure sizes after cleanup and log the audit report",
                                      "Confirm Database Cleanup", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (res == MessageBoxResult.Yes)
            {
                RunDatabaseCleanupUI(true);
            }
        }

        private void OpenCleanupLog_Click(object sender, RoutedEventArgs e)
        {
            DatabaseStorageHelper.OpenLogFileInViewer();
        }

        private void ReloadCleanupLog_Click(object sender, RoutedEventArgs e)
        {
            CleanupLogTxt.Text = DatabaseStorageHelper.ReadRecentLogEntries(150);
            CleanupLogTxt.ScrollToEnd();
        }

        private void TelegramSetupGuide_Click(object sender, RoutedEventArgs e)
        {
            // Owner keeps the help window centred on and above this window while it is open
            // modally.
            var win = new TelegramHelpWindow { Owner = this };
            win.ShowDialog();
        }

        /// <summary>
        /// Uses BeginInvoke so the caller is not blocked and the update is queued onto the UI
        /// thread.
        /// </summary>
        private void MqttManager_StatusUpdated(MqttStatusSnapshot snap)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Returns if a snapshot arrives before the panel's named controls exist.
                if (MqttStatusStateTxt == null) return;

                MqttStatusStateTxt.Text = snap.StateText;
                try
                {
                    // A malformed colour string throws here; the catch leaves the dot with its
                    // previous fill.
                    var color = (Color)ColorConverter.ConvertFromString(snap.StateColorHex);
                    MqttStatusDot.Fill = new SolidColorBrush(color);
                }
                catch { }

                MqttActiveModeTxt.Text = "Mode: " + snap.ActiveModeText;
                MqttEndpointTxt.Text = "Endpoint: " + snap.EndpointText;
                MqttLinesCountTxt.Text = $"{snap.LinesCount} Lines";
                // Listen-only mode shows received messages, publishing mode shows sent messages,
                // and both show the last publish text.
                MqttMessagesSentTxt.Text = snap.IsListenOnly 
                    ? $"Recv: {snap.MessagesReceived} | Last: {snap.LastPublishText}" 
                    : $"Sent: {snap.MessagesSent} | Last: {snap.LastPublishText}";

                // Manual publishing is switched off in listen-only mode.
                if (PublishMqttNowBtn != null)
                    PublishMqttNowBtn.IsEnabled = !snap.IsListenOnly;
                    
                MqttWebStatusTxt.Text = snap.WebStatusText;
                // The web button is enabled only when a URL exists, and the URL is stored in Tag
                // for the click handler to use.
                OpenMqttWebBtn.IsEnabled = !string.IsNullOrWhiteSpace(snap.WebUrl);
                OpenMqttWebBtn.Tag = snap.WebUrl;

                MqttLastErrorTxt.Text = "Last Error: " + snap.LastError;
                MqttPreviewGrid.ItemsSource = snap.PreviewRows;

                UpdateBannerMqttIndicator(snap);
            }));
        }

        // 馃搥 IoT Banner indicator updater
        private static System.Windows.Media.SolidColorBrush BrushFromHex(string hex)
            => new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// Works out running, retrying or stopped from the snapshot's colour and restyles the
        /// banner pill. It keeps the previous counts in fields so it can tell when new messages
        /// have arrived.
        /// </summary>
        private void UpdateBannerMqttIndicator(MqttStatusSnapshot snap)
        {
            if (BannerMqttPill == null) return;

            // The state is read from exact colour values: #27AE60 means running, #E67E22 means
            // retrying, and any other value is handled as off or error.
            bool isRunning  = string.Equals(snap.StateColorHex, "#27AE60", StringComparison.OrdinalIgnoreCase);
            bool isRetrying = string.Equals(snap.StateColorHex, "#E67E22", StringComparison.OrdinalIgnoreCase);

            // Detect a new message since last tick
            bool messageArrived = isRunning && (
                (snap.IsListenOnly && _prevMqttRecv >= 0 && snap.MessagesReceived > _prevMqttRecv) ||
                (!snap.IsListenOnly && _prevMqttSent >= 0 && snap.MessagesSent > _prevMqttSent));

            // Both counts are stored on every call, whatever the state, so the next comparison
            // uses the latest figures.
            _prevMqttSent = snap.MessagesSent;
            _prevMqttRecv = snap.MessagesReceived;

            // The step flips once per arrival, so successive arrivals light wave 1 and wave 2 in
            // turn.
            if (messageArrived) _mqttPulseStep = !_mqttPulseStep;

            // Color parameters
            string hex, bgHex, borderHex, fgHex, label;
            if (isRunning)
            {
                hex       = "#16A34A"; bgHex = "#F0FDF4"; borderHex = "#86EFAC"; fgHex = "#166534";
                // Example: listen-only with 3 lines shows "MQTT RX • 3L"; with 0 lines it shows
                // "MQTT RX • LIVE".
                if (snap.IsListenOnly)
                    label = snap.LinesCount > 0 ? $"MQTT RX • {snap.LinesCount}L" : "MQTT RX • LIVE";
                else
                    label = snap.LinesCount > 0 ? $"MQTT TX • {snap.LinesCount}L" : "MQTT TX • ON";
            }
            else if (isRetrying)
            {
                hex       = "#D97706"; bgHex = "#FFFBEB"; borderHex = "#FCD34D"; fgHex = "#92400E";
                label     = "MQTT • RETRY";
            }
            else
            {
                hex       = "#DC2626"; bgHex = "#FEF2F2"; borderHex = "#FCA5A5"; fgHex = "#991B1B";
                // The label says ERROR when StateText contains "Error" in any case, and OFF
                // otherwise.
                label     = snap.StateText.Contains("Error", StringComparison.OrdinalIgnoreCase) ? "MQTT • ERROR" : "MQTT • OFF";
            }

            try
            {
                var brush     = BrushFromHex(hex);
                // Flash green dot briefly when a message arrives
                var dotBrush  = (isRunning && messageArrived) ? BrushFromHex("#22C55E") : brush;

                BannerMqttPill.Background   = BrushFromHex(bgHex);
                BannerMqttPill.BorderBrush  = BrushFromHex(borderHex);
                BannerMqttBody.Fill         = brush;
                BannerMqttWings.Fill        = brush;
                BannerMqttHead.Fill         = brush;
                BannerMqttStrokes.Stroke    = brush;
                BannerMqttWave1.Stroke      = brush;
                BannerMqttWave2.Stroke      = brush;
                BannerMqttDot.Fill          = dotBrush;
                BannerMqttText.Foreground   = BrushFromHex(fgHex);
                BannerMqttText.Text         = label;

                // Animate waves visibility
                BannerMqttWave1.Opacity = isRunning ? (messageArrived && _mqttPulseStep ? 1.0 : 0.75) : 0.25;
                BannerMqttWave2.Opacity = isRunning ? (messageArrived && !_mqttPulseStep ? 1.0 : 0.55) : 0.15;

                string countText = snap.IsListenOnly ? $"Received: {snap.MessagesReceived}" : $"Sent: {snap.MessagesSent}";
                BannerMqttPill.ToolTip =
                    $"MQTT: {snap.StateText}\n" +
                    $"Mode: {snap.ActiveModeText}\n" +
                    $"Endpoint: {snap.EndpointText}\n" +
                    $"Lines: {snap.LinesCount} | {countText}\n" +
                    $"Last: {snap.LastPublishText}\n" +
                    $"Error: {snap.LastError}";
            }
            catch { }
        }

        // --- Helpers ---
        // --- Win32 System Memory API Helper ---
        private static ulong GetTotalPhysicalMemoryBytes()
        {
            // The API needs dwLength set to the structure size before the call.
            var memStatus = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            bool ok = GlobalMemoryStatusEx(ref memStatus);
            // The 8L literal forces 64-bit arithmetic: 8 × 1024³ = 8,589,934,592 would overflow a
            // 32-bit int. This value is also used when the call reports zero memory.
            if (!ok || memStatus.ullTotalPhys == 0) return 8L * 1024 * 1024 * 1024; // default 8 GB fallback
            return memStatus.ullTotalPhys;
        }

        // --- System Resource Banner Timer logic ---
        private void StartSystemResourceBannerTimer()
        {
            // Initialize the sampling
            _prevCpuSampleUtc = DateTime.UtcNow;
            // The first sample runs at once, so the banner has values before the first timer tick.
            // The time stamp above gives it a starting point for CPU timing.
            SampleSystemUsage();

            // A DispatcherTimer raises Tick on the UI thread every two seconds, so the sampling
            // can write to controls directly. A new timer is created on every call.
            _sysStatsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _sysStatsTimer.Tick += (_, _) => SampleSystemUsage();
            _sysStatsTimer.Start();
        }
    }
}
