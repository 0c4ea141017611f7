/*
 * Handles the test and save buttons of the MQTT settings panel in the main window. Both read the
 * form controls and fall back to fixed values when number fields do not parse, then hand the
 * values to the MQTT manager. When the mode is BuiltInBroker, both check whether another process
 * holds the broker port and offer to free it before going on. Save stores the configuration
 * through the database manager and only afterwards calls Start on the MQTT manager. The file also
 * declares a native memory-status structure and its kernel32 import.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Printing;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO.Ports;
using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using EltaTo.Services;

namespace EltaTo

{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The handler is async void, so every exception is caught inside it rather than escaping
        /// to the caller.
        /// </summary>
        private async void TestMqttBtn_Click(object? sender, RoutedEventArgs? e)
        {
            try
            {
                // The source is read from the item's Tag, but the mode is read from its Content
                // text, so the BuiltInBroker comparison below matches the displayed label. With no
                // selection, they default to SqlServer and Auto.
                string selectedSource = (MqttDataSourceCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "SqlServer";
                string selectedMode = (MqttModeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Auto";
                // Text that is not a number becomes 1883, for example "abc" gives 1883. That same
                // value is used later for the port-owner lookup and the free attempt.
                if (!int.TryParse(MqttBrokerPortTxt.Text, out int parsedPort)) parsedPort = 1883;

                // The password is passed untrimmed, unlike the host and username.
                var result = await _mqttManager.TestConnectionAsync(
                    selectedSource,
                    selectedMode,
                    MqttBrokerHostTxt.Text.Trim(),
                    parsedPort,
                    MqttUsernameTxt.Text.Trim(),
                    MqttPasswordTxt.Text);

                bool success = result.Success;
                string msg = result.Message;

                // If Built-in Broker mode is used and the port is already taken by an external tool,
                // offer to free the port right from this test dialog.
                if (!success && selectedMode.Equals("BuiltInBroker", StringComparison.OrdinalIgnoreCase))
                {
                    // The owner lookup only runs after a failed BuiltInBroker test. IsSelf keeps
                    // the prompt from offering to stop this application's own broker.
                    var portOwner = _mqttManager.GetPortOwner(parsedPort);
                    if (portOwner.IsOccupied && !portOwner.IsSelf)
                    {
                        string promptMessage = $"{msg}\n\nDo you want ELVAZO-Print to stop '{portOwner.Name}' (PID {portOwner.Pid}) and free port {parsedPort} now?";
                        if (MessageBox.Show(promptMessage, "MQTT Port Conflict — Free Port?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            var freeResult = await _mqttManager.TryFreePortForBuiltInBrokerAsync(parsedPort);
                            MessageBox.Show(freeResult.Message, 
                                freeResult.Success ? "Port Freed" : "Failed to Free Port", 
                                MessageBoxButton.OK, 
                                freeResult.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
                        }
                        // This returns whether the user answered Yes or No, so the generic
                        // pass/fail box never follows the conflict prompt.
                        return;
                    }
                }

                MessageBox.Show(msg, 
                    success ? "MQTT Test Passed" : "MQTT Test Failed", 
                    MessageBoxButton.OK, 
                    success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("MQTT test error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves the MQTT settings and restarts the manager. A port conflict that is declined or
        /// cannot be cleared ends the handler before anything is stored.
        /// </summary>
        private async void SaveMqttBtn_Click(object? sender, RoutedEventArgs? e)
        {
            try
            {
                bool enabled = MqttEnabledChk.IsChecked ?? false;
                string selectedSource = (MqttDataSourceCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "SqlServer";
                string selectedMode = (MqttModeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Auto";

                if (!int.TryParse(MqttBrokerPortTxt.Text, out int parsedPort)) parsedPort = 1883;
                // An unparsable interval becomes 1000, and below that an unparsable web port
                // becomes 8080.
                if (!int.TryParse(MqttIntervalMsTxt.Text, out int parsedInterval)) parsedInterval = 1000;
                if (!int.TryParse(MqttWebPortTxt.Text, out int webPort)) webPort = 8080;

                if (enabled)
                {
                    // The returned task is not awaited, so the handler goes on without waiting for
                    // the firewall rule. This runs whenever MQTT is enabled, in any mode.
                    MqttBroadcastManager.EnsureFirewallRuleAsync(parsedPort);
                }

                // Pre-check: if Built-in Broker mode and external MQTT software is running on the port,
                // offer to free the port BEFORE saving and starting the broker.
                if (enabled && selectedMode.Equals("BuiltInBroker", StringComparison.OrdinalIgnoreCase))
                {
                    // This check happens before saving, so a refusal or a failed free leaves the
                    // previously stored configuration untouched.
                    var portOwner = _mqttManager.GetPortOwner(parsedPort);
                    if (portOwner.IsOccupied && !portOwner.IsSelf)
                    {
                        string promptMessage = $"Port {parsedPort} is currently used by external software: '{portOwner.Name}' (PID {portOwner.Pid}).\n\n" +
                                               $"ELVAZO-Print's Built-in Broker cannot start until port {parsedPort} is freed.\n\n" +
                                               $"Click YES to stop '{portOwner.Name}' and free port {parsedPort} for ELVAZO-Print.\n" +
                                               $"Click NO to keep '{portOwner.Name}' running (or switch MQTT Mode to 'Auto' or 'Client').";

                        if (MessageBox.Show(promptMessage, "MQTT Port Conflict", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            var freeResult = await _mqttManager.TryFreePortForBuiltInBrokerAsync(parsedPort);
                            if (!freeResult.Success)
                            {
                                MessageBox.Show(freeResult.Message, "Could Not Free Port", MessageBoxButton.OK, MessageBoxImage.Error);
                                // Returning here skips both the database update and Start.
                                return;
                            }
                            // If free succeeds, continue to save and start the broker below
                        }
                        else
                        {
                            return; // User declined to free port; abort startup
                        }
                    }
                }

                // A null checkbox state counts as true for retain and web, but as false for the
                // enabled flag read earlier.
                _dbManager.UpdateMqttConfig(
                    enabled,
                    selectedSource,
                    selectedMode,
                    MqttBrokerHostTxt.Text.Trim(),
                    parsedPort,
                    MqttUsernameTxt.Text.Trim(),
                    MqttPasswordTxt.Text,
                    MqttNamespaceTxt.Text.Trim(),
                    MqttControllerIdTxt.Text.Trim(),
                    MqttControllerTypeTxt.Text.Trim(),
                    parsedInterval,
                    MqttRetainChk.IsChecked ?? true,
                    MqttWebEnabledChk.IsChecked ?? true,
                    webPort);

                // Start runs after the update, so it sees the values just stored.
                _mqttManager.Start();
                MessageBox.Show("MQTT Broadcast settings saved and applied.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save MQTT settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in the native structure's order. Win32 requires
        /// dwLength to be set to the structure's size before GlobalMemoryStatusEx is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// This returns false on failure. Because SetLastError is true, the error code can then be
        /// read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
    }
}
