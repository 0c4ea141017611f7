/*
 * Holds the settings and admin handlers of the main window. Most handlers read values from the
 * window's controls, replace unparsable numbers with defaults, and write the results through
 * _dbManager. After saving, they restart or toggle the running services (_engine,
 * _reportScheduler, _smartKattManager, _qualityMonitor, CsvDateConverter) so the new values take
 * effect. Both the operator and the admin paths that enable printing refuse to run until
 * _loadedPrnContent holds a template, and the preview dialog can edit and store that template. The
 * email, report and Telegram test handlers take their settings from the current form fields, which
 * may not be saved yet, and run the network work off the UI thread or asynchronously.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Printing.Interop;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Grid = System.Windows.Controls.Grid;
using RowDefinition = System.Windows.Controls.RowDefinition;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using StackPanel = System.Windows.Controls.StackPanel;
using Button = System.Windows.Controls.Button;

using TextBox = System.Windows.Controls.TextBox;
using TextWrapping = System.Windows.TextWrapping;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WindowStartupLocation = System.Windows.WindowStartupLocation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Thickness = System.Windows.Thickness;
using FontFamily = System.Windows.Media.FontFamily;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using RoutedPropertyChangedEventArgs = System.Windows.RoutedPropertyChangedEventArgs<double>;

namespace EltaTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the loaded template in a modal window. Its Edit button unlocks the text; its Save
        /// button stores the text, updates _loadedPrnContent and restarts the engine.
        /// </summary>
        private void PreviewPrnBtn_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only content counts as not loaded, so no dialog is built and nothing else
            // in this method runs.
            if (string.IsNullOrWhiteSpace(_loadedPrnContent)) 
            {
                System.Windows.MessageBox.Show("No PRN template is currently loaded.", "Preview", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Owner plus CenterOwner places the dialog over this window; the ShowDialog call at
            // the end makes it modal, so this method does not return until the dialog closes.
            var previewWindow = new System.Windows.Window
            {
                Title = "PRN Template Preview",
                Width = 600,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            // The star row gives the text box all the height left over, while the Auto row takes
            // only what the button panel needs.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            // The text box starts read-only, so nothing can be typed into the template until Edit
            // is pressed; the monospaced font keeps column alignment in the template readable.
            var textBox = new System.Windows.Controls.TextBox
            {
                Text = _loadedPrnContent,
                IsReadOnly = true,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Margin = new System.Windows.Thickness(10)
            };
            System.Windows.Controls.Grid.SetRow(textBox, 0);
            grid.Children.Add(textBox);

            var buttonPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(10, 0, 10, 10)
            };

            var editBtn = new Button { Content = "Edit", Width = 80, Height = 30, Margin = new System.Windows.Thickness(0, 0, 10, 0) };
            // Save starts disabled, so a save is only possible after Edit has been clicked.
            var saveBtn = new Button { Content = "Save", Width = 80, Height = 30, IsEnabled = false };

            // Editing is one-way: Edit disables itself, and the box only becomes read-only again
            // by closing and reopening the dialog.
            editBtn.Click += (s, args) =>
            {
                textBox.IsReadOnly = false;
                textBox.Focus();
                // The whole template is selected, so the first keystroke after Edit replaces all
                // of it unless the selection is moved first.
                textBox.SelectAll();
                saveBtn.IsEnabled = true;
                editBtn.IsEnabled = false;
            };

            // The order is database first, then the in-memory copy, then the engine. If
            // UpdatePrnTemplate throws, _loadedPrnContent keeps its old value, the engine is left
            // alone and the dialog stays open with the edits intact.
            saveBtn.Click += (s, args) =>
            {
                try
                {
                    string newText = textBox.Text;
                    _dbManager.UpdatePrnTemplate(newText);
                    _loadedPrnContent = newText;

                    // The engine is stopped and started again after _loadedPrnContent has been
                    // replaced; an exception here is also caught by the handler below.
                    _engine.Stop();
                    _engine.Start();

                    // The status labels change only after the store and restart steps have
                    // completed without an exception.
                    if (PrnPreviewTxt != null) PrnPreviewTxt.Text = "PRN Template Loaded";
                    if (PrnStatusTxt != null) PrnStatusTxt.Text = "PRN File: Loaded";

                    System.Windows.MessageBox.Show("PRN Template updated successfully!", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    // The dialog closes only on success; after an error, the user can correct the
                    // text and press Save again.
                    previewWindow.Close();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error saving template: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            };

            buttonPanel.Children.Add(editBtn);
            buttonPanel.Children.Add(saveBtn);
            System.Windows.Controls.Grid.SetRow(buttonPanel, 1);
            grid.Children.Add(buttonPanel);

            previewWindow.Content = grid;
            previewWindow.ShowDialog();
        }

        /// <summary>
        /// Stores a new admin password after trimming it. Spaces at either end are dropped, so "
        /// abc " is stored as "abc".
        /// </summary>
        private void UpdatePasswordBtn_Click(object sender, RoutedEventArgs e)
        {
            var pwd = NewAdminPwdTxt.Text.Trim();
            // A blank or all-space entry trims to empty and is rejected before the database is
            // touched.
            if (string.IsNullOrEmpty(pwd))
            {
                System.Windows.MessageBox.Show("Password cannot be empty.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                _dbManager.UpdateAdminPassword(pwd);
                System.Windows.MessageBox.Show("Admin password updated successfully!", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // The box is cleared only after a successful update, so a failed attempt keeps the
                // typed value for a retry.
                NewAdminPwdTxt.Text = "";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to update password: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stores the stop password together with the stop-alert flag in one call.
        /// </summary>
        private void UpdateStopSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the admin password, an empty stop password is not rejected; after trimming it
            // is passed to UpdateStopSettings as an empty string.
            var pwd = StopPasswordTxt.Text.Trim();
            // An indeterminate (null) checkbox state is treated as unchecked.
            bool alertEnabled = StopAlertChk.IsChecked ?? false;

            try
            {
                _dbManager.UpdateStopSettings(pwd, alertEnabled);
                System.Windows.MessageBox.Show("Stop settings updated successfully!", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to update stop settings: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Admin start follows the same steps as StartEngine_Click (template check, engine flag,
        /// UI, stored status) but has no slider to reset and confirms with a message box.
        /// </summary>
        private void AdminForceStartBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_loadedPrnContent))
            {
                System.Windows.MessageBox.Show("Please insert a PRN template file first.", "Missing PRN", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Only the IsPrintingEnabled flag is set; the engine itself is not restarted. The
            // stored status is written last, after the in-memory flag and the UI.
            _engine.IsPrintingEnabled = true;
            UpdateStatusUI(true);
            _dbManager.UpdateEngineStatus(true);
            System.Windows.MessageBox.Show("Printing engine started by Admin override.", "Admin Override", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Stopping has no template precondition, so it is always allowed.
        /// </summary>
        private void AdminForceStopBtn_Click(object sender, RoutedEventArgs e)
        {
            _engine.IsPrintingEnabled = false;
            UpdateStatusUI(false);
            _dbManager.UpdateEngineStatus(false);
            System.Windows.MessageBox.Show("Printing engine stopped by Admin override.", "Admin Override", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Only the in-memory _failedStopAttempts counter is zeroed. Nothing is written to the
        /// database, so the reset affects this window instance alone.
        /// </summary>
        private void ResetLockoutBtn_Click(object sender, RoutedEventArgs e)
        {
            _failedStopAttempts = 0;
            System.Windows.MessageBox.Show("The 5-attempt stop lockout has been reset successfully. Operators can try stopping again.", "Lockout Reset", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Stores the auto-cleanup switch and the retention days; this handler touches only these
        /// two settings.
        /// </summary>
        private void SaveCleanupConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int days = 90;
                // On a failed parse TryParse leaves days at 0, so the reset below is needed. For
                // example, "abc", "0" and "-3" all become 90, while "30" stays 30.
                if (!int.TryParse(ElvalorRetentionDaysTxt?.Text, out days) || days < 1)
                {
                    days = 90;
                }
                bool enabled = ElvalorAutoCleanupEnabledChk?.IsChecked ?? false;
                _dbManager.UpdateCleanupSettings(enabled, days);
                System.Windows.MessageBox.Show($"Cleanup configuration saved successfully!\n\n" +
                    $"• Auto-Cleanup: {(enabled ? "Enabled" : "Disabled")}\n" +
                    $"• Retention Period: {days} days",
                    "Configuration Saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error saving cleanup configuration: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves every general setting in a fixed order: registry auto-start, global config, alert
        /// config, report settings, CSV watch, CSV mappings, printing rules and the default rule
        /// output. It then restarts the services and starts or stops the CSV converter.
        /// </summary>
        private void SaveConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // These three fall back only when the text does not parse; no range check follows.
                // "0" or "-5" is therefore stored as typed, while "abc" gives 30, 5000 and 1.
                int days = int.TryParse(RetentionDaysTxt?.Text, out int parsedDays) ? parsedDays : 30;
                int modbusInterval = int.TryParse(EnergyIntervalTxt?.Text, out int parsedInterval) ? parsedInterval : 5000;
                int modbusSlaveId = int.TryParse(EnergySlaveIdTxt?.Text, out int parsedSlaveId) ? parsedSlaveId : 1;
                bool autoStart = AutoStartChk?.IsChecked ?? false;
                // The registry is updated before any database write, and SetAutoStartRegistry
                // swallows its own errors. So a database failure further down still leaves the
                // auto-start entry changed.
                SetAutoStartRegistry(autoStart);
                // The printer name is the selected item when that item is a string; otherwise it
                // is the typed combo text; otherwise it is empty. The port falls back to "COM3"
                // only when the combo itself is null.
                _dbManager.UpdateGlobalConfig(WatchFilePathTxt?.Text ?? "", PrinterNameCombo?.SelectedItem as string ?? PrinterNameCombo?.Text ?? "", days, AutoStartChk?.IsChecked ?? false, EnergyPortCombo?.Text ?? "COM3", modbusSlaveId, modbusInterval, EnergyAutoStartChk?.IsChecked ?? false);

                // The SMTP port is stored as raw text here; the test email handler parses it
                // separately and uses 587 when it is not a number.
                _dbManager.UpdateAlertConfig(
                    SmtpHostTxt?.Text ?? "", SmtpPortTxt?.Text ?? "", SmtpUserTxt?.Text ?? "",
                    SmtpPassTxt?.Text ?? "", SmtpToTxt?.Text ?? "",
                    SmtpEnabledChk?.IsChecked ?? false,
                    ScreenAlertsEnabledChk?.IsChecked ?? false,
                    SmtpUseTlsChk?.IsChecked ?? false,
                    SmtpFromEmailTxt?.Text ?? "",
                    SmtpFromNameTxt?.Text ?? "",
                    SmtpCompanyNameTxt?.Text ?? "");

                int elvalorRetention = 90;
                // Same rule as SaveCleanupConfigBtn_Click: an unparsable value or a value below 1
                // becomes 90. The checkbox and retention value are therefore saved by both
                // handlers.
                if (!int.TryParse(ElvalorRetentionDaysTxt?.Text, out elvalorRetention) || elvalorRetention < 1)
                {
                    elvalorRetention = 90;
                }

                int syncInterval = 1;
                // The sync interval has a floor of 1. For example, "0" and "x" both become 1,
                // while "5" is kept.
                if (!int.TryParse(SmartKattSyncIntervalTxt?.Text, out syncInterval) || syncInterval < 1)
                {
                    syncInterval = 1;
                }

                _dbManager.UpdateReportSettings(
                    AutoReportEnabledChk?.IsChecked ?? false,
                    ReportScheduleCmb?.Text ?? "Daily",
                    ReportEmailsTxt?.Text ?? "",
                    ElvalorDbNameTxt?.Text ?? "",
                    ElvalorDbUserTxt?.Text ?? "",
                    ElvalorDbPassTxt?.Text ?? "",
                    ElvalorAutoCleanupEnabledChk?.IsChecked ?? false,
                    elvalorRetention,
                    SmartKattSyncEnabledChk?.IsChecked ?? false,
                    syncInterval);

                _dbManager.UpdateCsvWatchConfig(CsvWatchPathTxt?.Text ?? "", CsvWatchEnabledChk?.IsChecked ?? false);
                // Each collection is copied into a new list, so the database layer receives a
                // snapshot rather than the live collection bound to the UI.
                if (CsvMappings != null)
                {
                    _dbManager.SaveCsvMappings(new System.Collections.Generic.List<CsvMapping>(CsvMappings));
                }

                if (PrintingRulesList != null)
                {
                    _dbManager.SavePrintingRules(new System.Collections.Generic.List<PrintingRule>(PrintingRulesList));
                }

                // Surrounding spaces are trimmed, and a null box or null text becomes an empty
                // string.
                _dbManager.UpdateRuleDefaultOutput(RuleDefaultOutputTxt?.Text?.Trim() ?? "");

                // Restart engine to apply new settings
                string engineError = null;
                // A restart failure is recorded instead of thrown, so the scheduler, polling
                // service and converter below are still restarted, and the final message can
                // report the problem.
                try
                {
                    _engine?.Stop();
                    _engine?.Start();
                }
                catch (Exception ex) { engineError = ex.Message; }

                // Restart Report Scheduler
                try
                {
                    // Failures in the scheduler and the polling-service restarts are swallowed.
                    // The success message still appears even if one of them did not start again.
                    _reportScheduler?.Stop();
                    _reportScheduler?.Start();
                }
                catch { }

                // Restart Smart KATT Polling Service
                try
                {
                    _smartKattManager?.Stop();
                    _smartKattManager?.Start();
                }
                catch { }

                // Start/Stop CSV Converter based on checkbox
                if (CsvWatchEnabledChk?.IsChecked ?? false)
                {
                    // The converter follows the checkbox and path that were just stored. Start and
                    // Stop errors are swallowed in the same way as the restarts above.
                    try { CsvDateConverter.Start(CsvWatchPathTxt?.Text); } catch { }
                }
                else
                {
                    try { CsvDateConverter.Stop(); } catch { }
                }

                // Only an engine restart failure changes the final message; the settings
                // themselves are already stored at this point.
                if (engineError != null)
                    System.Windows.MessageBox.Show("Settings saved, but the print engine could not be restarted: " + engineError, "Warning", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                else
                    System.Windows.MessageBox.Show("Settings saved successfully.", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // This handler is reached when a database write throws. Writes completed before
                // the failing one stay stored, and every later write and restart is skipped.
                System.Windows.MessageBox.Show("Error saving config: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Appends a new enabled rule to the bound list with fixed starting values. The name and
        /// SortOrder use Count + 1, so with 3 rules the new one is "Rule 4" with SortOrder 4. After
        /// a deletion the numbers can repeat. The rule is stored only when SaveConfigBtn_Click
        /// runs.
        /// </summary>
        private void AddRuleBtn_Click(object sender, RoutedEventArgs e)
        {
            PrintingRulesList.Add(new PrintingRule
            {
                RuleName = $"Rule {PrintingRulesList.Count + 1}",
                ColumnIdentifier = "18",
                Operator = ">=",
                ThresholdValue = "1",
                OutputValue = "X",
                IsEnabled = true,
                SortOrder = PrintingRulesList.Count + 1
            });
        }

        private void DeleteRuleBtn_Click(object sender, RoutedEventArgs e)
        {
            // The row's Delete button carries its rule as DataContext; a sender of any other shape
            // is ignored. The removal, like an addition, is stored only by SaveConfigBtn_Click.
            if (sender is Button btn && btn.DataContext is PrintingRule rule)
            {
                PrintingRulesList.Remove(rule);
            }
        }

        /// <summary>
        /// Sends one plain-text email using the values currently typed in the SMTP fields, without
        /// saving them.
        /// </summary>
        private async void SendTestEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string host = SmtpHostTxt.Text.Trim();
                // A port that is not a number falls back to 587; a number is used as typed,
                // without a range check.
                int port = int.TryParse(SmtpPortTxt.Text.Trim(), out int parsedPort) ? parsedPort : 587;
                string user = SmtpUserTxt.Text.Trim();
                string pass = SmtpPassTxt.Text.Trim();
                string to = SmtpToTxt.Text.Trim();
                string fromEmail = SmtpFromEmailTxt.Text.Trim();
                string fromName = SmtpFromNameTxt.Text.Trim();
                bool useTls = SmtpUseTlsChk.IsChecked ?? false;

                // The from-address and from-name are optional and are not checked here; they fall
                // back further down.
                if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass) || string.IsNullOrEmpty(to))
                {
                    System.Windows.MessageBox.Show("Please fill in all SMTP fields before sending a test.", "Missing Fields", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // SmtpClient.Send blocks, so it runs on a pool thread. The await resumes on the UI
                // thread, which lets the message boxes below be shown, and any send exception
                // reaches the catch below.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(host, port);
                    client.Credentials = new System.Net.NetworkCredential(user, pass);
                    client.EnableSsl = useTls;

                    using System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage(
                        new System.Net.Mail.MailAddress(string.IsNullOrEmpty(fromEmail) ? user : fromEmail, string.IsNullOrEmpty(fromName) ? "ELVAZO Dashboard" : fromName),
                        new System.Net.Mail.MailAddress(to));
                    mail.Subject = "ELVAZO-Print Station - Test Email";
                    mail.Body = "This is a test email from ELVAZO-Print Station.\n\nIf you received this, your SMTP configuration is working correctly!";
                    mail.IsBodyHtml = false;

                    client.Send(mail);
                });

                System.Windows.MessageBox.Show("Test email sent successfully!", "Email Test", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to send test email:\n\n" + ex.Message, "Email Test Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a one-off report configuration from the stored settings with the form values laid
        /// over them. The config dictionary holds the edits only for this test and is not written
        /// back.
        /// </summary>
        private async void TestReport_Click(object sender, RoutedEventArgs e)
        {
            // The stored config is read before the try block.
            var config = _dbManager.GetGlobalConfig();
            try
            {
                config["SmtpHost"] = SmtpHostTxt.Text;
                config["SmtpPort"] = SmtpPortTxt.Text;
                config["SmtpUser"] = SmtpUserTxt.Text;
                config["SmtpPass"] = SmtpPassTxt.Text;
                config["SmtpTo"] = SmtpToTxt.Text;
                config["SmtpFromEmail"] = SmtpFromEmailTxt.Text;
                config["SmtpFromName"] = SmtpFromNameTxt.Text;
                config["ReportEmails"] = ReportEmailsTxt.Text;
                config["ElvalorDbName"] = ElvalorDbNameTxt.Text;
                config["ElvalorDbUser"] = ElvalorDbUserTxt.Text;
                config["ElvalorDbPass"] = ElvalorDbPassTxt.Text;
                // The TLS flag is stored as the text that bool.ToString produces, "True" or
                // "False".
                config["SmtpUseTls"] = (SmtpUseTlsChk.IsChecked ?? false).ToString();

                // The default report window is the 24 hours ending now.
                DateTime start = System.DateTime.Now.AddDays(-1);
                DateTime end = System.DateTime.Now;

                // Query latest production transaction time from database to anchor testing
                try
                {
                    // The server name comes from the stored config rather than the form. It falls
                    // back to localhost when the key is missing or blank.
                    string server = config.ContainsKey("ElvalorDbServer") && !string.IsNullOrWhiteSpace(config["ElvalorDbServer"]) ? config["ElvalorDbServer"] : "localhost";
                    string dbName = config.ContainsKey("ElvalorDbName") ? config["ElvalorDbName"] : "elvalor";
                    string dbUser = config.ContainsKey("ElvalorDbUser") ? config["ElvalorDbUser"] : "elvazo";
                    string dbPass = config.ContainsKey("ElvalorDbPass") ? config["ElvalorDbPass"] : "YOUR_DB_PASSWORD";
                    // The connection string is assembled with the builder, so each value is placed
                    // in its own keyword instead of being concatenated by hand.
                    var connBuilder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
                    {
                        DataSource = server,
                        InitialCatalog = dbName,
                        UserID = dbUser,
                        Password = dbPass,
                        TrustServerCertificate = true
                    };
                    using (Microsoft.Data.SqlClient.SqlConnection conn = new Microsoft.Data.SqlClient.SqlConnection(connBuilder.ConnectionString))
                    {
                        conn.Open();
                        // Reads the latest value of the time column, and the window is anchored to
                        // it. If the newest row is three days old, the report covers the 24 hours
                        // before that row instead of an empty last day. NOLOCK makes the read take
                        // no shared locks.
                        using (Microsoft.Data.SqlClient.SqlCommand latestTxCmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT MAX(sxsj) FROM dbo.jxx WITH (NOLOCK)", conn))
                        {
                            object res = latestTxCmd.ExecuteScalar();
                            // MAX over an empty table returns NULL, which arrives as DBNull; the
                            // default now-based window is then kept.
                            if (res != null && res != DBNull.Value)
                            {
                                end = Convert.ToDateTime(res);
                                start = end.AddDays(-1);
                            }
                        }
                    }
                }
                catch { }

                // The report is built and sent on a pool thread; its exceptions come back through
                // the await into the catch below.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    _reportScheduler.SendReport(config, "Manual Test Production Report", start, end);
                });

                System.Windows.MessageBox.Show("✅ Test Report generated and sent successfully!\nPlease check your inbox.", "Report Sent", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("❌ Failed to generate or send test report:\n\n" + ex.Message, "Report Test Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Makes the current user's Run key hold exactly one auto-start entry, or none.
        /// </summary>
        private void SetAutoStartRegistry(bool enable)
        {
            try
            {
                // The key is opened writable; if it does not exist, OpenSubKey returns null and
                // nothing is done.
                using (RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null)
                    {
                        // Both entry names are removed before anything is written, so repeated
                        // saves never leave two entries. The false argument makes a missing value
                        // a no-op instead of an error.
                        try { key.DeleteValue("EltaTo", false); } catch { }
                        try { key.DeleteValue("ELVAZO-Print", false); } catch { }
                        // The entry points at the running executable's path, so moving the program
                        // requires saving again.
                        if (enable) key.SetValue("ELVAZO-Print", System.Environment.ProcessPath!);
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Turns printing on from the front panel. It sets only the engine flag, the UI and the
        /// stored status, and does not restart the engine.
        /// </summary>
        private void StartEngine_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_loadedPrnContent))
            {
                System.Windows.MessageBox.Show("Please insert a PRN template file in the Admin Settings before starting the printing engine.", "Missing PRN File", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                // Without a template, the slider is pushed back to 0 so it does not stay at the
                // top after the warning.
                if (FrontStartSlider != null) FrontStartSlider.Value = 0;
                return;
            }
            _engine.IsPrintingEnabled = true;
            UpdateStatusUI(true);
            _dbManager.UpdateEngineStatus(true);
        }

        /// <summary>
        /// Turns printing off by clearing the engine flag, updating the UI and storing the status;
        /// unlike the admin stop, no message box is shown.
        /// </summary>
        private void StopEngine_Click(object sender, RoutedEventArgs e)
        {
            _engine.IsPrintingEnabled = false;
            UpdateStatusUI(false);
            _dbManager.UpdateEngineStatus(false);
        }

        private void StartSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs e)
        {
            // Slide-to-start: reaching 99 or more snaps the slider back and starts printing.
            // Setting Value to 0 raises this event again, but 0 is below 99, so no second start
            // follows.
            if (FrontStartSlider != null && FrontStartSlider.Value >= 99)
            {
                FrontStartSlider.Value = 0;
                // Null sender and args are passed; StartEngine_Click does not read either of them.
                StartEngine_Click(null, null);
            }
        }

        private void EnergyModelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes during the window's initial load are ignored, so loading the saved
            // model does not write it back.
            if (!IsLoaded) return;
            // Each recognized model name stores a fixed set of seven register numbers and a
            // word-order name, passed by position to UpdateEnergyMeterConfig. Any other item
            // writes nothing.
            if (EnergyModelCombo.SelectedItem is ComboBoxItem selectedItem)
            {
                var model = selectedItem.Content.ToString();
                if (model == "Selec MFM383A-C")
                {
                    _dbManager.UpdateEnergyMeterConfig(model, 30006, 30014, 30022, 30042, 30044, 30060, 30064, "WordSwap");
                }
                else if (model == "Elmeasure LG+ 5310")
                {
                    _dbManager.UpdateEnergyMeterConfig(model, 101, 103, 113, 127, 129, 145, 147, "BigEndian");
                }
                else if (model == "Schneider EM6400")
                {
                    _dbManager.UpdateEnergyMeterConfig(model, 3020, 3026, 3010, 3054, 3060, 3204, 3206, "LittleEndian");
                }
                else if (model == "Multispan MFM")
                {
                    _dbManager.UpdateEnergyMeterConfig(model, 100, 108, 114, 130, 132, 140, 142, "WordSwap");
                }
            }
        }

        private void OpenAdvancedModbus_Click(object sender, RoutedEventArgs e)
        {
            // Opens the meter dialog modally, then reloads all settings once it closes however it
            // was closed, so this window shows whatever the dialog stored.
            var dialog = new MeterConfigDialog(_dbManager);
            dialog.Owner = this;
            dialog.ShowDialog();
            LoadSettings();
        }
        /// <summary>
        /// Stores the Telegram fields, then the quality alert rules, and then restarts the quality
        /// monitor.
        /// </summary>
        private void SaveTelegramSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every text field is only trimmed; the shift start and end values are passed as
                // text with no format check here.
                _dbManager.UpdateTelegramSettings(
                    TelegramBotTokenTxt.Text.Trim(),
                    TelegramMachineNameTxt.Text.Trim(),
                    TelegramDayChatIdTxt.Text.Trim(),
                    TelegramNightChatIdTxt.Text.Trim(),
                    TelegramDayStartTxt.Text.Trim(),
                    TelegramDayEndTxt.Text.Trim(),
                    TelegramNightStartTxt.Text.Trim(),
                    TelegramNightEndTxt.Text.Trim(),
                    TelegramAlertEnabledChk.IsChecked ?? false,
                    TelegramEmailAlertEnabledChk.IsChecked ?? false
                );

                // Save Rules
                var rules = QualityAlertRulesGrid.ItemsSource as IEnumerable<QualityAlertRule>;
                // When the grid's ItemsSource is not a sequence of QualityAlertRule, the cast
                // gives null and the rules are skipped; the settings above are still saved.
                if (rules != null)
                {
                    _dbManager.SaveQualityAlertRules(rules);
                }

                // Restart monitor
                _qualityMonitor.Stop();
                // The monitor is restarted only if both saves succeeded. An exception skips the
                // restart and shows the error instead.
                _qualityMonitor.Start();

                System.Windows.MessageBox.Show("Telegram Quality Alert settings saved successfully.", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to save Telegram settings: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends one test message to the day-shift chat only; the night-shift chat is not tried.
        /// </summary>
        private async void TestTelegramBtn_Click(object sender, RoutedEventArgs e)
        {
            string token = TelegramBotTokenTxt.Text.Trim();
            string chatId = TelegramDayChatIdTxt.Text.Trim();

            // Both the token and the day chat ID must be filled in; the night-shift chat ID is not
            // required here.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(chatId))
            {
                System.Windows.MessageBox.Show("Please enter both Bot Token and Day Shift Chat ID to test.", "Missing Info", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                // A new HttpClient is created for each click and disposed when the test ends.
                using (var client = new System.Net.Http.HttpClient())
                {
                    // The bot token forms part of the request path.
                    string url = $"https://api.telegram.org/bot{token}/sendMessage";
                    // The JSON body is built by string interpolation, with the chat ID placed
                    // between quotes as typed.
                    var content = new System.Net.Http.StringContent($"{{\"chat_id\": \"{chatId}\", \"text\": \"This is a test message from ELVAZO-Print Station.\", \"parse_mode\": \"HTML\"}}", System.Text.Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(url, content);
                    if (response.IsSuccessStatusCode)
                    {
                        System.Windows.MessageBox.Show("Test message sent successfully!", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                    else
                    {
                        // The error body is read so it can be searched for a migration notice and
                        // shown to the user.
                        var result = await response.Content.ReadAsStringAsync();
                        
                        // Supergroup Migration Detection & Auto-Repair
                        try
                        {
                            if (result.Contains("migrate_to_chat_id"))
                            {
                                // Captures an optional minus sign followed by digits. For example,
                                // a body containing "migrate_to_chat_id": -42 gives "-42".
                                var match = System.Text.RegularExpressions.Regex.Match(result, "\"migrate_to_chat_id\"\\s*:\\s*(-?\\d+)");
                                if (match.Success)
                                {
                                    string newChatId = match.Groups[1].Value;
                                    
                                    // Update db
                                    _dbManager.UpdateTelegramChatId(chatId, newChatId);
                                    
                                    // Update UI textboxes if they matched the old ID
                                    if (TelegramDayChatIdTxt.Text.Trim() == chatId) TelegramDayChatIdTxt.Text = newChatId;
                                    if (TelegramNightChatIdTxt.Text.Trim() == chatId) TelegramNightChatIdTxt.Text = newChatId;
                                    
                                    // Retry sending test message with new ID
                                    var retryContent = new System.Net.Http.StringContent($"{{\"chat_id\": \"{newChatId}\", \"text\": \"This is a test message from ELVAZO-Print Station.\", \"parse_mode\": \"HTML\"}}", System.Text.Encoding.UTF8, "application/json");
                                    // Exactly one retry is made, with the new ID. If it succeeds
                                    // the handler returns; if it fails, its response replaces the
                                    // first one for the error message below.
                                    var retryResponse = await client.PostAsync(url, retryContent);
                                    if (retryResponse.IsSuccessStatusCode)
                                    {
                                        System.Windows.MessageBox.Show($"Supergroup migration detected! Auto-updated Chat ID to {newChatId} and test message sent successfully!", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                                        return;
                                    }
                                    response = retryResponse;
                                }
                            }
                        }
                        catch { }

                        // The status code shown is from the last attempt, and the body text is
                        // from the first response.
                        System.Windows.MessageBox.Show($"Failed to send test message.\nError: {response.StatusCode}\n{result}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network failures or a token that makes the URL invalid throw from PostAsync and
                // are reported here.
                System.Windows.MessageBox.Show("Error sending test message: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
