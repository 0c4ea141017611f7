/*
 * Wires the laser splitter tab's buttons to the shared _splitterService. Edits change the
 * service's Config object in place, then call SaveConfig, then restart the service with Stop
 * followed by Start if it was running, then refresh the grids. Handlers that touch the virtual
 * serial port pairs call the static elevated helpers on LaserSplitterService. They stop the
 * service first, and afterwards re-run SplitterScanPorts_Click so the port lists show the new
 * driver state. SplitterAutoFix_Click combines all of this into one pass that cleans the output
 * list, registers the ports and restarts the service.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Threading;
using SD = System.Drawing;
using SW = System.Windows;

namespace EltaTo
{
    public partial class MainWindow : Window
    {
        // ======================================================================
        // 2-AXIS LASER SPLITTER UI EVENT & COMMAND HANDLERS
        // ======================================================================

        private void SplitterDeleteOutput_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // There are two ways to find the row: the typed SplitterOutputRow comes first, and the
            // index fallback below assumes the grid rows are in the same order as
            // Config.outputPorts.
            if (SplitterOutputsGrid.SelectedItem is SplitterOutputRow row)
            {
                var config = _splitterService.Config;
                // Removes every output whose id matches, or whose target port matches ignoring
                // case, so a duplicate entry for the same port (for example "com3" next to "COM3")
                // goes too.
                config.outputPorts.RemoveAll(o => o.id == row.Id || o.targetPort.Equals(row.OutputPort, StringComparison.OrdinalIgnoreCase));
                _splitterService.SaveConfig(config);
                if (_splitterService.IsRunning)
                {
                    // The service is restarted only if it was already running, so a stopped
                    // splitter stays stopped after the edit.
                    _splitterService.Stop();
                    _splitterService.Start();
                }
                RefreshSplitterUi();
            }
            else if (SplitterOutputsGrid.SelectedIndex >= 0 && SplitterOutputsGrid.SelectedIndex < _splitterService.Config.outputPorts.Count)
            {
                // Used when SelectedItem is not a SplitterOutputRow; the condition above has
                // already checked the index against the list bounds, so RemoveAt cannot go out of
                // range.
                var config = _splitterService.Config;
                config.outputPorts.RemoveAt(SplitterOutputsGrid.SelectedIndex);
                _splitterService.SaveConfig(config);
                if (_splitterService.IsRunning)
                {
                    _splitterService.Stop();
                    _splitterService.Start();
                }
                RefreshSplitterUi();
            }
            else
            {
                // Reached with no selection, or with an index outside the current list, for
                // example after the list shrank underneath the grid.
                System.Windows.MessageBox.Show(
                    "Please click on a row in the Outgoing Relay Targets table first to select it, then click Delete Selected.",
                    "No Row Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SplitterSetupVirtualPorts_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Any answer other than OK returns before the service is touched.
            var confirm = System.Windows.MessageBox.Show(
                "This will register the virtual relay port (COM3 <-> COM23) directly into Windows Device Manager under Ports (COM & LPT) so NI LabVIEW can connect.\n\nClick OK to proceed with Administrator setup.",
                "Register Virtual COM Ports",
                MessageBoxButton.OKCancel, MessageBoxImage.Information);

            if (confirm != MessageBoxResult.OK) return;

            // Records the state first so that only a service that was running gets started again
            // afterwards.
            bool wasRunning = _splitterService.IsRunning;
            if (wasRunning)
            {
                _splitterService.Stop();
                // This fixed 600 ms pause runs on the UI thread, so the window does not respond
                // while it lasts.
                System.Threading.Thread.Sleep(600);
            }

            // Use dynamic automatic elevated setup on ALL configured output targets!
            bool ok = LaserSplitterService.SetupVirtualComPortsElevated(_splitterService.Config.outputPorts);

            if (wasRunning)
            {
                _splitterService.Start();
            }

            // The rescan and refresh run whether or not registration succeeded; on failure no
            // message is shown here, only the refreshed lists.
            SplitterScanPorts_Click(sender, e);
            RefreshSplitterUi();

            if (ok)
            {
                System.Windows.MessageBox.Show(
                    "Virtual COM ports registered! Please check Windows Device Manager under 'Ports (COM & LPT)'.",
                    "Setup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SplitterCopyIp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Takes the first local IPv4 address and falls back to the loopback address when
                // the list is empty.
                var ip = LaserSplitterService.GetLocalIPv4Addresses().FirstOrDefault() ?? "127.0.0.1";
                // The empty catch swallows any exception from this block, for example when the
                // clipboard cannot be opened, so a failure shows nothing at all.
                System.Windows.Clipboard.SetText(ip);
                System.Windows.MessageBox.Show("Copied LAN IP: " + ip, "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        private void SplitterAddUpdateSlave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The range 1 to 247 is the Modbus unicast address space. Input such as "0", "248" or
            // "abc" is rejected before the config is touched.
            if (!int.TryParse(SplitterAddSlaveIdTxt.Text.Trim(), out int sid) || sid < 1 || sid > 247)
            {
                System.Windows.MessageBox.Show("Slave ID must be between 1 and 247.", "Invalid Slave ID", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Blank or unparsable text falls back to 6.0 for X and 2.5 for Y. Parsing uses the
            // current culture, so the decimal separator depends on the machine's locale.
            double nomX = double.TryParse(SplitterAddNomXTxt.Text.Trim(), out double x) ? x : 6.0000;
            double nomY = double.TryParse(SplitterAddNomYTxt.Text.Trim(), out double y) ? y : 2.5000;
            string tag = string.IsNullOrWhiteSpace(SplitterAddSlaveTagTxt.Text) ? $"Line {sid} - Flat Wire" : SplitterAddSlaveTagTxt.Text.Trim();

            var config = _splitterService.Config;
            // Upserts by slaveId. An existing node keeps its simulated flag and only has its name
            // and nominals replaced; a new node takes its simulated flag from the current
            // simulationMode.
            var mic = config.micrometers.FirstOrDefault(m => m.slaveId == sid);
            if (mic != null)
            {
                mic.name = tag;
                mic.nominalX = nomX;
                mic.nominalY = nomY;
            }
            else
            {
                config.micrometers.Add(new SplitterMicrometerNode
                {
                    slaveId = sid,
                    name = tag,
                    nominalX = nomX,
                    nominalY = nomY,
                    simulated = config.simulationMode
                });
            }
            _splitterService.SaveConfig(config);
            if (_splitterService.IsRunning)
            {
                _splitterService.Stop();
                _splitterService.Start();
            }
            // The inspect combo is rebuilt because the set of slave ids, or their names, may have
            // changed.
            RebuildInspectSlaveCombo();
            RefreshSplitterUi();
        }

        private void SplitterRemoveSlave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var config = _splitterService.Config;

            // Removes all nodes with the selected reading's SlaveId, which covers duplicate
            // entries for the same id.
            if (SplitterMicrometersGrid.SelectedItem is SplitterLiveReading sel)
            {
                config.micrometers.RemoveAll(m => m.slaveId == sel.SlaveId);
                _splitterService.SaveConfig(config);
                if (_splitterService.IsRunning) { _splitterService.Stop(); _splitterService.Start(); }
                RebuildInspectSlaveCombo();
                RefreshSplitterUi();
            }
            else if (SplitterMicrometersGrid.SelectedIndex >= 0 && SplitterMicrometersGrid.SelectedIndex < config.micrometers.Count)
            {
                // The index fallback assumes the grid rows line up one to one with
                // Config.micrometers.
                config.micrometers.RemoveAt(SplitterMicrometersGrid.SelectedIndex);
                _splitterService.SaveConfig(config);
                if (_splitterService.IsRunning) { _splitterService.Stop(); _splitterService.Start(); }
                RebuildInspectSlaveCombo();
                RefreshSplitterUi();
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Please click on a row in the Multi-Drop Micrometer Fleet table first to select it, then click Remove Selected.",
                    "No Row Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SaveSplitterSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Saving is delegated entirely to the apply-input handler, and the confirmation below
            // is shown whatever that handler did.
            SplitterApplyInput_Click(sender, e);
            System.Windows.MessageBox.Show("2-Axis Laser Splitter settings saved and applied.", "Splitter Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SplitterStartStop_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_splitterService.IsRunning)
            {
                // Stopping also removes every virtual port, and starting registers them again
                // first, so each start/stop cycle re-creates the pairs. Both elevated calls ignore
                // their result here, so Start runs even if registration failed.
                _splitterService.Stop();
                LaserSplitterService.RemoveAllVirtualComPortsElevated();
            }
            else
            {
                // Use elevated setup on all outgoing target ports
                LaserSplitterService.SetupVirtualComPortsElevated(_splitterService.Config.outputPorts);
                _splitterService.Start();
            }
            RefreshSplitterUi();
        }

        private void SplitterCleanVirtualPorts_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var confirm = System.Windows.MessageBox.Show(
                "This will delete and remove ALL com0com virtual COM ports from Windows Device Manager.\n\nProceed with cleanup?",
                "Clean / Delete Virtual COM Ports",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            // The service is stopped before removal and is not restarted afterwards.
            if (_splitterService.IsRunning)
            {
                _splitterService.Stop();
            }

            // The rescan and refresh run regardless of the result, and the success message appears
            // only when removal reports true.
            bool ok = LaserSplitterService.RemoveAllVirtualComPortsElevated();
            SplitterScanPorts_Click(sender, e);
            RefreshSplitterUi();
            if (ok)
            {
                System.Windows.MessageBox.Show(
                    "All com0com virtual ports have been removed and stopped in Windows Device Manager.",
                    "Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SplitterAutoFix_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Config is edited in place, so the changes below are visible to the service as soon
            // as it restarts.
            var config = _splitterService.Config;
            
            // Stop the splitter if running so we can configure it
            if (_splitterService.IsRunning)
            {
                _splitterService.Stop();
                // This 500 ms pause blocks the UI thread, like the one in the setup handler.
                System.Threading.Thread.Sleep(500);
            }

            // Detect input conflict
            var (physPorts, _, _) = LaserSplitterService.ClassifySystemPorts();
            // A null input port is treated as empty and the value is upper-cased. Serial targets
            // equal to the input, or found among the physical ports, are then removed so the
            // splitter never writes to a real device.
            var inPort = (config.inputPort ?? "").Trim().ToUpperInvariant();

            // Remove all conflicting serial outgoing ports (same as input or physical)
            config.outputPorts.RemoveAll(x =>
                x.type == "COM_SERIAL" &&
                (x.targetPort.Equals(inPort, StringComparison.OrdinalIgnoreCase) ||
                 physPorts.ContainsKey(x.targetPort.Trim().ToUpperInvariant())));

            // Guarantee standard targets
            bool hasCom3 = config.outputPorts.Any(x => x.targetPort.Equals("COM3", StringComparison.OrdinalIgnoreCase));
            // COM3 is added only if no target uses it and it is neither the input nor a physical
            // port. Insert(0) places it first, so it is resolved first in the loop below. Example:
            // with input COM3, no COM3 target is added.
            if (!hasCom3 
                && !inPort.Equals("COM3", StringComparison.OrdinalIgnoreCase) 
                && !physPorts.ContainsKey("COM3"))
            {
                config.outputPorts.Insert(0, new SplitterOutputConfig { id = "out_com3", enabled = true, type = "COM_SERIAL", targetPort = "COM3", internalPort = "COM23", baudRate = 9600, label = "NI LabVIEW (COM3)" });
            }

            // COM7 follows the same rule as COM3 but is appended at the end of the list.
            bool hasCom7 = config.outputPorts.Any(x => x.targetPort.Equals("COM7", StringComparison.OrdinalIgnoreCase));
            if (!hasCom7 
                && !inPort.Equals("COM7", StringComparison.OrdinalIgnoreCase) 
                && !physPorts.ContainsKey("COM7"))
            {
                config.outputPorts.Add(new SplitterOutputConfig { id = "out_com7", enabled = true, type = "COM_SERIAL", targetPort = "COM7", internalPort = "COM27", baudRate = 9600, label = "Secondary Relay (COM7)" });
            }

            // A Modbus TCP target is added only when no output of that type exists. For that type,
            // targetPort holds the TCP port number as text.
            bool hasTcp = config.outputPorts.Any(x => x.type == "TCP_MODBUS");
            if (!hasTcp)
            {
                config.outputPorts.Add(new SplitterOutputConfig { id = "out_tcp502", enabled = true, type = "TCP_MODBUS", targetPort = "502", internalPort = "", baudRate = 9600, label = "ELVAZO Station LAN (502)" });
            }

            // Dynamically fix all serial ports to be standard virtual pairs
            var usedInternal = new List<string>();
            // Walks the serial outputs in list order and collects each one's internal port into
            // usedInternal. A new companion is resolved only when the internal port is blank or
            // equals the target, and the ports collected so far are passed to the resolver.
            foreach (var output in config.outputPorts.Where(x => x.type == "COM_SERIAL"))
            {
                if (string.IsNullOrWhiteSpace(output.internalPort) || output.internalPort.Equals(output.targetPort, StringComparison.OrdinalIgnoreCase))
                {
                    output.internalPort = LaserSplitterService.AutoResolveInternalCompanionPort(output.targetPort, usedInternal);
                }
                usedInternal.Add(output.internalPort);
            }

            // Save and apply elevated setup on ALL configured output targets!
            _splitterService.SaveConfig(config);
            // The config is saved before registration, so the cleaned list persists even if the
            // elevated step fails or is declined.
            bool registered = LaserSplitterService.SetupVirtualComPortsElevated(config.outputPorts);

            // Allow OS driver some time to expose ports
            System.Threading.Thread.Sleep(2000);

            // Re-start the splitter with clean fixed configuration!
            _splitterService.Start();

            // By this point Start has run whatever the registration result was, after a 2 s pause
            // that blocks the UI thread.
            SplitterScanPorts_Click(sender, e);
            RefreshSplitterUi();

            // When registration fails, the warning replaces the summary, and the restarted service
            // is left running.
            if (!registered)
            {
                System.Windows.MessageBox.Show(
                    "The splitter configuration was saved and the splitter restarted, but the virtual COM ports could not be registered " +
                    "(the administrator prompt was declined or com0com's setupc failed or is missing).",
                    "Splitter Configuration Incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The summary lists only the serial pairs; the TCP line is fixed text and does not
            // read the configured port.
            var serialOutputs = config.outputPorts.Where(x => x.type == "COM_SERIAL").ToList();
            var serialLines = string.Join("\n", serialOutputs.Select(o => $"   • Virtual Pair: {o.targetPort} <-> {o.internalPort} ({o.label})"));

            System.Windows.MessageBox.Show(
                $"Splitter Dynamic Configuration Complete!\n\n" +
                $"1. Dynamic Ports Active:\n" +
                $"   • Input Hardware: {config.inputPort} @ {config.inputBaudRate} bps\n" +
                serialLines + "\n" +
                $"   • Network Modbus TCP: Port 502\n\n" +
                $"2. Windows Device Manager:\n" +
                $"   Target virtual COM ports are registered under 'Ports (COM & LPT)'.\n\n" +
                $"3. Status: Splitter is active and streaming live metrology!",
                "Splitter Configuration Complete",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
