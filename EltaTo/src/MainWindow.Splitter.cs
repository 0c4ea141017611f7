/*
 * Samples CPU and memory use of three named process groups on a background task and paints the
 * results into the window banner, wires the MQTT buttons to the broadcast manager, and drives the
 * splitter settings page. Resource sampling keeps per-process CPU times and the sample time
 * between calls, so each CPU percentage is a delta against the previous call and the first call
 * reports zero. The splitter handlers all work on the one config object exposed by the splitter
 * service: they edit it in place, save it, and stop and start the service when it was running.
 * RefreshSplitterUi is the shared redraw step; it reconciles the bound reading and output
 * collections with the service's current lists and uses the slave chosen in the inspect combo to
 * pick which reading is shown in detail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System.Printing;
using System.Net.Mail;
using MQTTnet;
using MQTTnet.Protocol;

namespace EltaTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Takes one sample of CPU and RAM for the monitored processes and updates the banner pill;
        /// calls that arrive while a previous sample is still running are dropped rather than
        /// queued.
        /// </summary>
        private void SampleSystemUsage()
        {
            // Interlocked.Exchange sets the flag to 1 and returns its old value, so only a caller
            // that found 0 goes on; the flag is reset in the finally block of the background task.
            if (Interlocked.Exchange(ref _sysStatsBusy, 1) == 1) return;

            // The process queries run on the thread pool so the UI thread is not blocked; all
            // control access is sent back through the dispatcher below.
            Task.Run(() =>
            {
                try
                {
                    DateTime now = DateTime.UtcNow;
                    // Wall time since the previous sample, floored at 1 ms so the percentage
                    // division never divides by zero when two samples land at the same instant.
                    double elapsedMs = Math.Max(1, (now - _prevCpuSampleUtc).TotalMilliseconds);

                    // CPU times seen in this sample, keyed by process id; they replace the
                    // previous baseline once every group has been read.
                    var currentTimes = new Dictionary<int, TimeSpan>();
                    string[] targets = {
                        "ELVAZO-Print",
                        "ElvalorBroadcasterService",
                        "mosquitto"
                    };

                    long totalBytes = 0;
                    double totalCpuMs = 0;
                    var processBreakdown = new List<string>();

                    // Each name can match several processes; their memory and CPU deltas are
                    // summed into one group line and also into the overall totals.
                    foreach (string targetProc in targets)
                    {
                        Process[] procs = Array.Empty<Process>();
                        try
                        {
                            procs = Process.GetProcessesByName(targetProc);
                            long groupBytes = 0;
                            double groupCpuMs = 0;
                            int keptCount = 0;

                            foreach (var p in procs)
                            {
                                try
                                {
                                    // The count is taken before the properties are read, so a
                                    // process whose WorkingSet64 or TotalProcessorTime throws
                                    // still counts toward the group's instance suffix but adds no
                                    // bytes or CPU.
                                    keptCount++;
                                    long wsBytes = p.WorkingSet64;
                                    TimeSpan procCpuTime = p.TotalProcessorTime;

                                    groupBytes += wsBytes;
                                    totalBytes += wsBytes;
                                    currentTimes[p.Id] = procCpuTime;

                                    // CPU is only counted for process ids that were present in the
                                    // previous sample; a process that started since then only sets
                                    // its baseline now.
                                    if (_prevProcCpuTimes.TryGetValue(p.Id, out var prevTime))
                                    {
                                        double delta = (procCpuTime - prevTime).TotalMilliseconds;
                                        // Only positive deltas are added, so a process id whose
                                        // reported time did not grow contributes nothing.
                                        if (delta > 0)
                                        {
                                            groupCpuMs += delta;
                                            totalCpuMs += delta;
                                        }
                                    }
                                }
                                catch { }
                            }

                            if (keptCount > 0)
                            {
                                // Group CPU percent is the summed delta divided by elapsed time
                                // times the logical processor count; for example 500 ms of CPU
                                // over 1000 ms on 4 processors gives 500 / 4000 × 100 = 12.5%. It
                                // reads 0 until a baseline exists and is clamped to 0–100.
                                double groupCpuPct = _prevProcCpuTimes.Count > 0
                                    ? Math.Clamp((groupCpuMs / (elapsedMs * Environment.ProcessorCount)) * 100.0, 0.0, 100.0)
                                    : 0.0;
                                string groupName = targetProc == "ELVAZO-Print" ? "ELVAZO-Print (App + Built-in Services)" : targetProc;
                                // The instance count is shown only when more than one process
                                // matched, and bytes become MB by dividing by 1048576, so 52428800
                                // bytes prints as 50.0 MB. A name with no running process adds no
                                // line.
                                processBreakdown.Add($"• {groupName}{(keptCount > 1 ? $" x{keptCount}" : "")}: {groupCpuPct:F1}% CPU | {groupBytes / 1048576.0:F1} MB");
                            }
                        }
                        catch { }
                        finally
                        {
                            // Every Process object returned by the lookup is disposed, whether or
                            // not reading it succeeded.
                            foreach (var p in procs)
                            {
                                try { p.Dispose(); } catch { }
                            }
                        }
                    }

                    // Baseline state is read before the dictionary is replaced; rebuilding it from
                    // this sample's ids drops processes that have exited.
                    bool baselined = _prevProcCpuTimes.Count > 0;
                    _prevProcCpuTimes.Clear();
                    foreach (var kvp in currentTimes) _prevProcCpuTimes[kvp.Key] = kvp.Value;
                    _prevCpuSampleUtc = now;

                    // Total CPU uses the same formula as the group lines, applied to the sum over
                    // all groups.
                    double totalCpuPct = baselined
                        ? Math.Clamp((totalCpuMs / (elapsedMs * Environment.ProcessorCount)) * 100.0, 0.0, 100.0)
                        : 0.0;

                    ulong totalPhysBytes = GetTotalPhysicalMemoryBytes();
                    // RAM percent is the combined working set of all monitored processes against
                    // total physical memory, clamped to 0–100.
                    double totalRamPct = Math.Clamp((totalBytes * 100.0) / totalPhysBytes, 0.0, 100.0);

                    double totalRamMb = totalBytes / 1048576.0;
                    double totalPhysGb = totalPhysBytes / 1073741824.0;

                    string cpuText = $"CPU {totalCpuPct:F1}%";
                    string ramText = $"RAM {totalRamPct:F1}% · {totalRamMb:F0} MB";
                    // The tooltip falls back to a single placeholder line when no monitored
                    // process was found.
                    string tooltip = $"ELVAZO-Print Combined Suite Resources\n" +
                                     $"Total CPU: {totalCpuPct:F1}% ({Environment.ProcessorCount} threads)\n" +
                                     $"Total RAM: {totalRamMb:F1} MB ({totalRamPct:F2}% of {totalPhysGb:F1} GB)\n\n" +
                                     (processBreakdown.Count > 0 ? string.Join("\n", processBreakdown) : "• ELVAZO-Print: active");

                    // BeginInvoke queues the update without waiting, so the busy flag may be
                    // cleared before the banner is actually repainted.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Leaves the banner untouched when the text or pill elements are not
                        // available.
                        if (BannerCpuTxt == null || BannerRamTxt == null || BannerSysStatsPill == null) return;

                        BannerCpuTxt.Text = cpuText;
                        BannerRamTxt.Text = ramText;
                        BannerSysStatsPill.ToolTip = tooltip;

                        // CPU has three colour tiers: 60% and above, 25% up to 60%, and below 25%;
                        // for example 30% takes the middle tier. The same tier picks both the icon
                        // brush and the text brush.
                        string cpuStroke = totalCpuPct >= 60.0 ? "#DC2626" : (totalCpuPct >= 25.0 ? "#D97706" : "#2563EB");
                        string cpuTextColor = totalCpuPct >= 60.0 ? "#991B1B" : (totalCpuPct >= 25.0 ? "#92400E" : "#1E3A8A");
                        var cpuBrush = BrushFromHex(cpuStroke);
                        BannerCpuBox.Stroke = cpuBrush;
                        BannerCpuCore.Fill = cpuBrush;
                        BannerCpuPins.Stroke = cpuBrush;
                        BannerCpuTxt.Foreground = BrushFromHex(cpuTextColor);

                        // RAM uses lower cut-offs than CPU: 25% and above, 10% up to 25%, and
                        // below 10%.
                        string ramStroke = totalRamPct >= 25.0 ? "#DC2626" : (totalRamPct >= 10.0 ? "#D97706" : "#0D9488");
                        string ramTextColor = totalRamPct >= 25.0 ? "#991B1B" : (totalRamPct >= 10.0 ? "#92400E" : "#115E59");
                        var ramBrush = BrushFromHex(ramStroke);
                        BannerRamFrame.Stroke = ramBrush;
                        BannerRamChips.Fill = ramBrush;
                        BannerRamTxt.Foreground = BrushFromHex(ramTextColor);

                    }));
                }
                catch { }
                finally
                {
                    // Clearing the flag in finally lets the next call sample again even if
                    // anything above threw.
                    Interlocked.Exchange(ref _sysStatsBusy, 0);
                }
            });
        }

        /// <summary>
        /// When MQTT is enabled, asks the broadcast manager to ensure a firewall rule for the
        /// broker port.
        /// </summary>
        private void MqttEnabledChk_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Falls back to 1883, the standard MQTT port, when the port box is missing or does
                // not hold an integer.
                int port = int.TryParse(MqttBrokerPortTxt?.Text, out int parsedPort) ? parsedPort : 1883;
                // The returned task is not awaited, so the handler returns at once.
                MqttBroadcastManager.EnsureFirewallRuleAsync(port);
            }
            catch { }
        }

        private void PublishMqttNowBtn_Click(object sender, RoutedEventArgs e)
        {
            _mqttManager.TriggerImmediatePublish();
        }

        private void OpenMqttWebBtn_Click(object sender, RoutedEventArgs e)
        {
            // The address to open is carried in the button's Tag; a missing, non-string or blank
            // Tag makes the click do nothing.
            string? url = OpenMqttWebBtn.Tag as string;
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    // UseShellExecute lets the shell open the address with the system's default
                    // handler; a failure is reported to the user in a message box instead of being
                    // thrown.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not open browser: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Copies the saved splitter configuration into the page controls, binds the two grids to
        /// their collections, then builds the slave selector and does a first refresh.
        /// </summary>
        private void LoadSplitterSettingsToUi()
        {
            try
            {
                var cfg = _splitterService.Config;
                SplitterAutoStartChk.IsChecked = cfg.autoStart;
                SplitterPollMsTxt.Text = cfg.pollIntervalMs.ToString();

                string[] ports = LaserSplitterService.ScanAvailablePorts();
                SplitterInputPortCombo.ItemsSource = ports;
                SplitterInputPortCombo.Text = cfg.inputPort;
                // RefreshSplitterUi, called at the end of this method, overwrites this text with
                // its diagnostics summary when it runs to completion.
                SplitterDetectedPortsTxt.Text = ports.Length > 0 ? "Detected Available PC Ports: " + string.Join(", ", ports) : "Detected Available PC Ports: None detected (Simulation available)";

                // Baud items are matched by their displayed text; if no item equals the saved
                // rate, the previous selection is left as it was.
                foreach (ComboBoxItem item in SplitterInputBaudCombo.Items)
                {
                    if (item.Content?.ToString() == cfg.inputBaudRate.ToString())
                    {
                        SplitterInputBaudCombo.SelectedItem = item;
                        break;
                    }
                }

                // The grids are bound to the long-lived collections here; RefreshSplitterUi
                // changes their contents but never rebinds them.
                SplitterOutputsGrid.ItemsSource = SplitterOutputRows;
                SplitterMicrometersGrid.ItemsSource = SplitterLiveReadings;

                RebuildInspectSlaveCombo();
                RefreshSplitterUi();
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the inspect combo from the configured micrometers ordered by slave id, keeping
        /// the previously inspected slave selected if it still exists and otherwise selecting the
        /// first entry.
        /// </summary>
        private void RebuildInspectSlaveCombo()
        {
            var cfg = _splitterService.Config;
            int prev = _splitterInspectSlaveId;
            // Clearing the items can raise SelectionChanged with no selection; the selection
            // handler ignores that case.
            SplitterInspectSlaveCombo.Items.Clear();
            foreach (var m in cfg.micrometers.OrderBy(x => x.slaveId))
            {
                SplitterInspectSlaveCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"Slave #{m.slaveId}: {m.name}",
                    Tag = m.slaveId
                });
            }
            if (SplitterInspectSlaveCombo.Items.Count > 0)
            {
                // The cast holds because every item added above carries an int slave id in its
                // Tag.
                var match = SplitterInspectSlaveCombo.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => (int)i.Tag == prev);
                // Setting SelectedItem raises SelectionChanged, which stores the chosen id and
                // redraws the page.
                SplitterInspectSlaveCombo.SelectedItem = match ?? SplitterInspectSlaveCombo.Items[0];
            }
        }

        /// <summary>
        /// Redraws the splitter page from the service's current state: status texts, live readings,
        /// output rows, connect addresses and the diagnostics card. An exception stops the redraw
        /// silently, leaving later controls as they were.
        /// </summary>
        private void RefreshSplitterUi()
        {
            try
            {
                var cfg = _splitterService.Config;
                SplitterStatusTxt.Text = "Status: " + _splitterService.StatusMessage;
                SplitterStartStopBtn.Content = _splitterService.IsRunning ? "Stop Splitter" : "Start Splitter";
                SplitterClientsTxt.Text = $"TCP Clients: {_splitterService.ConnectedTcpClients}";
                SplitterSimBtn.Content = cfg.simulationMode ? "● Simulation ON (Test Data)" : "Simulation OFF (Live HW)";

                // The badge shows stopped, simulation or live, and names the inspected slave for
                // the latter two.
                if (!_splitterService.IsRunning)
                {
                    SplitterModeBadgeTxt.Text = "● STOPPED";
                }
                else if (cfg.simulationMode)
                {
                    SplitterModeBadgeTxt.Text = $"● SIMULATION MODE (Slave #{_splitterInspectSlaveId})";
                }
                else
                {
                    SplitterModeBadgeTxt.Text = $"● LIVE HARDWARE (Slave #{_splitterInspectSlaveId})";
                }

                var liveReadings = _splitterService.GetLiveReadings().ToList();
                // The reading list counts as the same set only when it has the same slave ids in
                // the same order; a reordering counts as a change.
                bool sameSet = SplitterLiveReadings.Count == liveReadings.Count && 
                               SplitterLiveReadings.Select(r => r.SlaveId).SequenceEqual(liveReadings.Select(r => r.SlaveId));
                
                if (!sameSet)
                {
                    // When the set changed, the collection is rebuilt and the grid selection is
                    // restored by slave id, since the old row objects are discarded.
                    int? prevSid = (SplitterMicrometersGrid.SelectedItem as SplitterLiveReading)?.SlaveId;
                    SplitterLiveReadings.Clear();
                    foreach (var r in liveReadings) SplitterLiveReadings.Add(r);
                    if (prevSid != null)
                    {
                        SplitterMicrometersGrid.SelectedItem = SplitterLiveReadings.FirstOrDefault(r => r.SlaveId == prevSid);
                    }
                }
                else
                {
                    // Otherwise values are copied onto the existing row objects by position, so
                    // the bound collection keeps the same items and the grid selection is not
                    // lost.
                    for (int i = 0; i < liveReadings.Count; i++)
                    {
                        var updated = liveReadings[i];
                        var existing = SplitterLiveReadings[i];
                        existing.Name = updated.Name;
                        existing.NominalX = updated.NominalX;
                        existing.NominalY = updated.NominalY;
                        existing.RawX = updated.RawX;
                        existing.RawY = updated.RawY;
                        existing.X = updated.X;
                        existing.Y = updated.Y;
                        existing.LastUpdated = updated.LastUpdated;
                        existing.IsOnline = updated.IsOnline;
                        existing.IsSimulated = updated.IsSimulated;
                    }
                }

                // Shows the inspected slave's reading, or the first reading if that slave is
                // absent; with no readings the previous texts stay.
                var showSlave = liveReadings.FirstOrDefault(r => r.SlaveId == _splitterInspectSlaveId) ?? liveReadings.FirstOrDefault();
                if (showSlave != null)
                {
                    SplitterLiveXTxt.Text = $"{showSlave.X:F3} mm";
                    SplitterLiveYTxt.Text = $"{showSlave.Y:F3} mm";
                    SplitterLiveAreaTxt.Text = $"{showSlave.Area:F3} mm²";
                }

                var items = _splitterService.GetOutputRows();
                // Output rows follow the same rebuild-or-copy pattern as the readings, keyed by
                // row Id instead of slave id.
                if (SplitterOutputRows.Count != items.Count || !SplitterOutputRows.Select(r => r.Id).SequenceEqual(items.Select(r => r.Id)))
                {
                    string? prevId = (SplitterOutputsGrid.SelectedItem as SplitterOutputRow)?.Id;
                    SplitterOutputRows.Clear();
                    foreach (var item in items) SplitterOutputRows.Add(item);
                    if (!string.IsNullOrEmpty(prevId))
                    {
                        SplitterOutputsGrid.SelectedItem = SplitterOutputRows.FirstOrDefault(r => r.Id == prevId);
                    }
                }
                else
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        var updated = items[i];
                        var existing = SplitterOutputRows[i];
                        existing.RelayType = updated.RelayType;
                        existing.OutputPort = updated.OutputPort;
                        existing.BaudOrProto = updated.BaudOrProto;
                        existing.Label = updated.Label;
                        existing.LiveStatus = updated.LiveStatus;
                        existing.RelayedTx = updated.RelayedTx;
                    }
                }

                // Connectivity and Network Diagnostics
                var ips = LaserSplitterService.GetLocalIPv4Addresses();
                // One entry per enabled TCP output, built from the first local IPv4 address and
                // the target port, so a Modbus output on 502 yields that address followed by ":502
                // (Modbus)". With no address found the IP part is empty and the entry starts with
                // the colon.
                var tcpRelays = cfg.outputPorts.Where(o => o.enabled && (o.type == "TCP_MODBUS" || o.type == "TCP_JSON"))
                    .Select(o => $"{ips.FirstOrDefault()}:{o.targetPort} ({(o.type == "TCP_MODBUS" ? "Modbus" : "JSON")})")
                    .ToList();
                // Further local addresses are appended as alternatives; with one or none this part
                // is empty.
                string altIps = ips.Count > 1 ? "  |  Alt IP(s): " + string.Join(", ", ips.Skip(1)) : "";
                SplitterRemoteIpTxt.Text = "Remote TCP Connect Address: " + string.Join("  |  ", tcpRelays) + altIps;

                var diag = _splitterService.GetDiagnostics();
                SplitterDiagTitle.Text = diag.ProblemTitle;
                SplitterDiagProblemTxt.Text = diag.ProblemDetails;
                SplitterDiagSolutionTxt.Text = diag.SolutionSteps;

                // Severity picks one of four card styles: "OK" hides the problem panel and shows
                // only the solution panel, while "WARN", "ERROR" and any other value show both,
                // the last with a neutral style.
                if (diag.Severity == "OK")
                {
                    SplitterDiagCard.Background = BrushFromHex("#F0FDF4");
                    SplitterDiagCard.BorderBrush = BrushFromHex("#22C55E");
                    SplitterDiagTitle.Foreground = BrushFromHex("#166534");
                    SplitterDiagIcon.Text = "🟢";
                    SplitterDiagProblemBorder.Visibility = Visibility.Collapsed;
                    SplitterDiagSolutionBorder.Visibility = Visibility.Visible;
                }
                else if (diag.Severity == "WARN")
                {
                    SplitterDiagCard.Background = BrushFromHex("#FFFBEB");
                    SplitterDiagCard.BorderBrush = BrushFromHex("#F59E0B");
                    SplitterDiagTitle.Foreground = BrushFromHex("#B45309");
                    SplitterDiagIcon.Text = "⚠️";
                    SplitterDiagProblemBorder.Visibility = Visibility.Visible;
                    SplitterDiagSolutionBorder.Visibility = Visibility.Visible;
                }
                else if (diag.Severity == "ERROR")
                {
                    SplitterDiagCard.Background = BrushFromHex("#FEF2F2");
                    SplitterDiagCard.BorderBrush = BrushFromHex("#EF4444");
                    SplitterDiagTitle.Foreground = BrushFromHex("#B91C1C");
                    SplitterDiagIcon.Text = "🔴";
                    SplitterDiagProblemBorder.Visibility = Visibility.Visible;
                    SplitterDiagSolutionBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    SplitterDiagCard.Background = BrushFromHex("#F8FAFC");
                    SplitterDiagCard.BorderBrush = BrushFromHex("#94A3B8");
                    SplitterDiagTitle.Foreground = BrushFromHex("#475569");
                    SplitterDiagIcon.Text = "⚪";
                    SplitterDiagProblemBorder.Visibility = Visibility.Visible;
                    SplitterDiagSolutionBorder.Visibility = Visibility.Visible;
                }

                // Replaces the port list text written by LoadSplitterSettingsToUi or the scan
                // button with the service's physical and virtual port summaries.
                SplitterDetectedPortsTxt.Text = $"Detected Windows Hardware Ports: {diag.PhysicalPortsSummary}  |  Virtual Relay Ports: {diag.VirtualPortsSummary}";
            }
            catch { }
        }

        /// <summary>
        /// Records the slave picked for inspection and redraws; a selection cleared while the combo
        /// is rebuilt does not match the pattern and is ignored.
        /// </summary>
        private void SplitterInspectSlaveCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SplitterInspectSlaveCombo.SelectedItem is ComboBoxItem ci && ci.Tag is int sid)
            {
                _splitterInspectSlaveId = sid;
                RefreshSplitterUi();
            }
        }

        /// <summary>
        /// Rescans serial ports into the input combo without saving anything to the configuration.
        /// </summary>
        private void SplitterScanPorts_Click(object sender, RoutedEventArgs e)
        {
            string[] ports = LaserSplitterService.ScanAvailablePorts();
            // The typed port name is kept and put back after the item list is replaced, so the
            // user's entry survives the rescan.
            string prev = SplitterInputPortCombo.Text;
            SplitterInputPortCombo.ItemsSource = ports;
            SplitterInputPortCombo.Text = prev;
            SplitterDetectedPortsTxt.Text = ports.Length > 0 ? "Detected Available PC Ports: " + string.Join(", ", ports) : "Detected Available PC Ports: None detected";
        }

        /// <summary>
        /// Writes the input settings from the page into the shared config, saves it and restarts
        /// the splitter if it was running so the new port, baud and interval are used.
        /// </summary>
        private void SplitterApplyInput_Click(object sender, RoutedEventArgs e)
        {
            var cfg = _splitterService.Config;
            cfg.inputPort = SplitterInputPortCombo.Text.Trim();
            
            // Baud and poll interval change only when they parse; a poll interval of zero, a
            // negative value or non-numeric text leaves the stored value unchanged.
            if (SplitterInputBaudCombo.SelectedItem is ComboBoxItem bi && int.TryParse(bi.Content?.ToString(), out int baud))
                cfg.inputBaudRate = baud;
            
            if (int.TryParse(SplitterPollMsTxt.Text.Trim(), out int pollMs) && pollMs > 0)
                cfg.pollIntervalMs = pollMs;

            // IsChecked is nullable, so an indeterminate checkbox counts as off.
            cfg.autoStart = SplitterAutoStartChk.IsChecked == true;

            _splitterService.SaveConfig(cfg);

            // Changes reach a running splitter through a full stop and start; a stopped splitter
            // is left stopped.
            if (_splitterService.IsRunning)
            {
                _splitterService.Stop();
                _splitterService.Start();
            }

            RefreshSplitterUi();
        }

        /// <summary>
        /// Flips simulation mode, saves it and restarts a running splitter; the button text follows
        /// on the redraw.
        /// </summary>
        private void SplitterToggleSim_Click(object sender, RoutedEventArgs e)
        {
            var cfg = _splitterService.Config;
            cfg.simulationMode = !cfg.simulationMode;
            _splitterService.SaveConfig(cfg);
            
            if (_splitterService.IsRunning)
            {
                _splitterService.Stop();
                _splitterService.Start();
            }
            RefreshSplitterUi();
        }

        /// <summary>
        /// Fills in the default port, label and baud availability for the chosen output type.
        /// </summary>
        private void SplitterAddOutTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can run while the page is still being built, before these controls are
            // assigned; it then does nothing.
            if (SplitterAddOutPortLbl == null || SplitterAddOutPortTxt == null ||
                SplitterAddOutBaudCombo == null || SplitterAddOutLabelTxt == null)
            {
                return;
            }

            string type = (SplitterAddOutTypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            // The type is recognised by substring of the item text: "Modbus" gets port 502, "JSON"
            // gets 8888, and anything else is treated as a serial output with a COM name and the
            // baud combo enabled.
            if (type.Contains("Modbus"))
            {
                SplitterAddOutPortLbl.Text = "Port:";
                SplitterAddOutPortTxt.Text = "502";
                SplitterAddOutBaudCombo.IsEnabled = false;
                SplitterAddOutLabelTxt.Text = "ELVAZO LAN (502)";
            }
            else if (type.Contains("JSON"))
            {
                SplitterAddOutPortLbl.Text = "Port:";
                SplitterAddOutPortTxt.Text = "8888";
                SplitterAddOutBaudCombo.IsEnabled = false;
                SplitterAddOutLabelTxt.Text = "Live JSON (8888)";
            }
            else
            {
                SplitterAddOutPortLbl.Text = "Port:";
                SplitterAddOutPortTxt.Text = "COM3";
                SplitterAddOutBaudCombo.IsEnabled = true;
                SplitterAddOutLabelTxt.Text = "NI LabVIEW (COM3)";
            }
        }

        /// <summary>
        /// Adds a new output to the config from the add form, offers to register missing virtual
        /// COM ports, then restarts the splitter if it had been running and redraws.
        /// </summary>
        private void SplitterAddOutput_Click(object sender, RoutedEventArgs e)
        {
            var cfg = _splitterService.Config;
            string typeStr = (SplitterAddOutTypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "COM Port";
            // Uses the same substring mapping as the type combo handler; with no selection the
            // text defaults to "COM Port", which maps to COM_SERIAL.
            string outType = typeStr.Contains("Modbus") ? "TCP_MODBUS" : (typeStr.Contains("JSON") ? "TCP_JSON" : "COM_SERIAL");
            // The port is trimmed and upper-cased, so "com5" is stored as "COM5"; an empty entry
            // returns before anything is changed.
            string outPort = SplitterAddOutPortTxt.Text.Trim().ToUpperInvariant();
            
            if (string.IsNullOrWhiteSpace(outPort)) return;

            // Baud defaults to 9600 when the combo has no valid positive selection, and is stored
            // for TCP outputs too.
            int outBaud = 9600;
            if (SplitterAddOutBaudCombo.SelectedItem is ComboBoxItem bi && int.TryParse(bi.Content?.ToString(), out int baud) && baud > 0)
                outBaud = baud;

            string internalPort = "";
            bool needsRegistration = false;
            if (outType == "COM_SERIAL")
            {
                // Serial outputs get an internal companion port resolved from the requested port
                // and the target ports already configured. Registration is offered if either port
                // is missing from the names Windows reports, compared case-insensitively.
                internalPort = LaserSplitterService.AutoResolveInternalCompanionPort(outPort, cfg.outputPorts.Select(o => o.targetPort));
                string[] currentSystemPorts = System.IO.Ports.SerialPort.GetPortNames();
                bool outExists = currentSystemPorts.Contains(outPort, StringComparer.OrdinalIgnoreCase);
                bool inExists = currentSystemPorts.Contains(internalPort, StringComparer.OrdinalIgnoreCase);
                if (!outExists || !inExists)
                {
                    needsRegistration = true;
                }
            }

            string customLabel = SplitterAddOutLabelTxt.Text.Trim();
            if (string.IsNullOrWhiteSpace(customLabel))
                customLabel = outType == "COM_SERIAL" ? $"App ({outPort})" : $"{outType} ({outPort})";

            // The id is "out_" followed by the first six hex digits of a new GUID in N format,
            // which has no hyphens.
            cfg.outputPorts.Add(new SplitterOutputConfig
            {
                id = "out_" + Guid.NewGuid().ToString("N")[..6],
                enabled = true,
                type = outType,
                targetPort = outPort,
                internalPort = internalPort,
                baudRate = outBaud,
                label = customLabel
            });

            // The output is saved before the registration prompt, so it stays in the config even
            // if the user declines.
            _splitterService.SaveConfig(cfg);

            // The setup below may stop the splitter; it is restarted afterwards if it was running.
            bool wasRunning = _splitterService.IsRunning;
            if (needsRegistration)
            {
                string message = $"Virtual COM Port '{outPort}' is not currently detected in Windows Device Manager.\n\n" +
                                 $"Would you like ELVAZO-Print Station to create and register '{outPort}' in Windows Device Manager now?\n\n" +
                                 $"(Click 'Yes' and grant Administrator permission when prompted by Windows).";

                var result = MessageBox.Show(message, $"Register {outPort} in Windows Device Manager",
                                             MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // A running splitter is stopped and given 600 ms on the UI thread before the
                    // elevated setup runs; the setup receives all configured outputs, not only the
                    // new one.
                    if (_splitterService.IsRunning)
                    {
                        _splitterService.Stop();
                        System.Threading.Thread.Sleep(600);
                    }

                    LaserSplitterService.SetupVirtualComPortsElevated(cfg.outputPorts);
                    // Reuses the scan handler to refresh the port list once registration is done.
                    SplitterScanPorts_Click(sender, e);
                }
            }

            // The restart uses the state captured before the prompt, so a splitter stopped for
            // registration is started again, and a running one also restarts when no registration
            // happened, picking up the new output.
            if (wasRunning)
            {
                _splitterService.Stop();
                _splitterService.Start();
            }

            RefreshSplitterUi();
        }
    }
}
