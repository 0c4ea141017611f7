/*
 * Polls an energy meter over Modbus RTU on a serial port, saves each reading through
 * DatabaseManager, and shows the latest values, a 50-row recent list, a date-range log and
 * aggregated bar charts in a WPF window. Window_Loaded reads the port settings, fills the recent
 * list from the EnergyLog table and may start polling. StartPolling runs PollMeterAsync on a
 * thread-pool thread under a fresh cancellation token. Each cycle that thread reads seven float
 * registers, writes them to the database and pushes UI changes through Dispatcher.Invoke.
 * StopPolling cancels that token, and closing the window calls StopPolling.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using Modbus.Device;

namespace EltaTo
{
// A simple class to hold energy meter values
public class EnergyLogData {
public DateTime Timestamp { get; set; }
public float Voltage_Avg_LN { get; set; }
public float Voltage_Avg_LL { get; set; }
public float Current_Avg { get; set; }
public float Total_KW { get; set; }
public float Total_KVA { get; set; }
/// <summary>
/// The polling loop fills these two totals, but LoadHistory's query does not select them, so rows
/// loaded from history keep 0 here.
/// </summary>
public float Total_KWH { get; set; }
public float Total_KVAH { get; set; }
}
// Where the energy readings come from: a physical meter on the bus, or simulated values
public enum EnergyMode { Physical, Simulated }
public partial class EnergyMeterDashboard : Window
{
/// <summary>
/// Null until the first start; each StartPolling replaces it and StopPolling cancels it.
/// </summary>
private CancellationTokenSource? _cts;
private DatabaseManager _dbManager;
/// <summary>
/// These three are filled by LoadConfig and re-read at every StartPolling, so settings changed in
/// the database apply on the next start.
/// </summary>
private string _portName;
private int _slaveId;
private int _intervalMs;
/// <summary>
/// Newest first and capped at 50 by the polling loop; it is changed only on the UI thread, directly
/// or through Dispatcher.Invoke.
/// </summary>
public ObservableCollection<EnergyLogData> EnergyLogs { get; set; } = new ObservableCollection<EnergyLogData>();

public EnergyMeterDashboard(DatabaseManager dbManager)
{
    InitializeComponent();
    _dbManager = dbManager;
    EnergyGrid.ItemsSource = EnergyLogs;
    this.DataContext = this;
}

private void Window_Loaded(object sender, RoutedEventArgs e)
{
    LoadConfig();
    LoadHistory();
    
    // Auto-start if configured
    var config = _dbManager.GetGlobalConfig();
    // The value must be exactly "True", because this is a case-sensitive string comparison.
    if (config.ContainsKey("EnergyAutoStart") && config["EnergyAutoStart"] == "True")
    {
        StartPolling();
    }
}

private void NavBtn_Click(object sender, RoutedEventArgs e)
{
if (!(sender is Button btn)) return;
string? tag = btn.Tag?.ToString();

// Reset styles
NavOverviewBtn.Style = (Style)FindResource("SidebarNavBtn");
NavDetailedLogsBtn.Style = (Style)FindResource("SidebarNavBtn");
NavAnalyticsBtn.Style = (Style)FindResource("SidebarNavBtn");

// Hide all panels
OverviewPanel.Visibility = Visibility.Collapsed;
DetailedLogsPanel.Visibility = Visibility.Collapsed;
AnalyticsPanel.Visibility = Visibility.Collapsed;

if (tag == "Overview")
{
NavOverviewBtn.Style = (Style)FindResource("SidebarActiveBtn");
OverviewPanel.Visibility = Visibility.Visible;
}
else if (tag == "DetailedLogs")
{
NavDetailedLogsBtn.Style = (Style)FindResource("SidebarActiveBtn");
DetailedLogsPanel.Visibility = Visibility.Visible;
// The log tab only loads by itself while its grid is empty, defaulting both pickers to today;
// later visits keep the last query.
if (DetailedLogsGrid.Items.Count == 0)
{
LogStartDatePicker.SelectedDate = DateTime.Today;
LogEndDatePicker.SelectedDate = DateTime.Today;
FetchDetailedLogs_Click(null, null);
}
}
else if (tag == "Analytics")
{
NavAnalyticsBtn.Style = (Style)FindResource("SidebarActiveBtn");
AnalyticsPanel.Visibility = Visibility.Visible;
RefreshAnalytics_Click(null, null);
}
}

private void FetchDetailedLogs_Click(object sender, RoutedEventArgs e)
{
if (LogStartDatePicker.SelectedDate == null || LogEndDatePicker.SelectedDate == null) return;

DateTime start = LogStartDatePicker.SelectedDate.Value.Date;
// The end is pushed to the last tick of the chosen day so the whole day is included, e.g. picking
// today for both gives 00:00:00 through 23:59:59.9999999.
DateTime end = LogEndDatePicker.SelectedDate.Value.Date.AddDays(1).AddTicks(-1);

DetailedLogsGrid.ItemsSource = _dbManager.GetHistoricalEnergyLogs(start, end, "Raw");
}

private void AnalyticsViewCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
// SelectionChanged can fire before the panel exists, and a refresh only makes sense while the
// analytics view is showing.
if (AnalyticsPanel != null && AnalyticsPanel.Visibility == Visibility.Visible)
{
RefreshAnalytics_Click(null, null);
}
}

private void RefreshAnalytics_Click(object sender, RoutedEventArgs e)
{
if (AnalyticsViewCombo == null || AnalyticsMetricCombo == null) return;

// The mode is matched on the item's display text; text that matches no branch keeps start and end
// both at now, with hourly grouping.
string? viewMode = (AnalyticsViewCombo.SelectedItem as ComboBoxItem)?.Content.ToString();
string? metric = (AnalyticsMetricCombo.SelectedItem as ComboBoxItem)?.Content.ToString();

DateTime start = DateTime.Now;
DateTime end = DateTime.Now;
string aggMode = "Hourly";
if (viewMode == "Hourly (Last 24h)")
{
start = DateTime.Now.AddHours(-24);
aggMode = "Hourly";
}
else if (viewMode == "Daily (Last 7 Days)")
{
// Counted from midnight seven days back, so today's partial day is included too.
start = DateTime.Now.Date.AddDays(-7);
aggMode = "Daily";
}
else if (viewMode == "Weekly (Last 4 Weeks)")
{
start = DateTime.Now.Date.AddDays(-28);
aggMode = "Weekly";
}
else if (viewMode == "Monthly (Last 12 Months)")
{
start = DateTime.Now.Date.AddMonths(-12);
aggMode = "Monthly";
}

var aggregatedLogs = _dbManager.GetHistoricalEnergyLogs(start, end, aggMode);

// One bar per period, oldest first; each bar's length is its value relative to the largest value
// shown (negative values draw no bar).
Func<EnergyLogData, float> pick = metric == "Total KVA" ? d => d.Total_KVA
    : metric == "Avg Voltage" ? d => d.Voltage_Avg_LN
    : metric == "Avg Current" ? d => d.Current_Avg
    : d => d.Total_KW;
// Enumerable.Max throws on an empty sequence, so an empty result uses 0 instead.
float max = aggregatedLogs.Count > 0 ? aggregatedLogs.Max(pick) : 0;
// For example, an hourly bucket shows "05 Mar 14:00", a monthly one "Mar 2025", and daily and
// weekly ones "05 Mar 2025".
string periodFormat = aggMode == "Hourly" ? "dd MMM HH:00" : aggMode == "Monthly" ? "MMM yyyy" : "dd MMM yyyy";
AnalyticsBarsPanel.Children.Clear();
// With no rows the loop below adds nothing, so this message is all the panel shows.
if (aggregatedLogs.Count == 0)
{
AnalyticsBarsPanel.Children.Add(new TextBlock { Text = "No readings in this period.", Foreground = Brushes.Gray });
}
foreach (var row in aggregatedLogs)
{
float value = pick(row);
var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
var period = new TextBlock { Text = row.Timestamp.ToString(periodFormat), Width = 120 };
var amount = new TextBlock { Text = value.ToString("N2"), Width = 90, TextAlignment = TextAlignment.Right };
DockPanel.SetDock(period, Dock.Left);
DockPanel.SetDock(amount, Dock.Right);
line.Children.Add(period);
line.Children.Add(amount);
// The bar is added last, so it sits between the two docked labels. Its width scales to 500 pixels
// at the largest value, e.g. max 40 and value 10 give 125 pixels. A zero or negative value, or max
// at or below 0, gives no bar.
line.Children.Add(new Border
{
Background = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
Height = 14,
HorizontalAlignment = HorizontalAlignment.Left,
Width = max > 0 && value > 0 ? value / max * 500 : 0
});
AnalyticsBarsPanel.Children.Add(line);
}
}

private void LoadConfig()
{
var config = _dbManager.GetGlobalConfig();
// Missing keys fall back to COM3, slave 1 and 5000 ms. int.Parse throws on a non-numeric value,
// and nothing here catches it.
_portName = config.ContainsKey("EnergyPort") ? config["EnergyPort"] : "COM3";
_slaveId = config.ContainsKey("EnergySlaveId") ? int.Parse(config["EnergySlaveId"]) : 1;
_intervalMs = config.ContainsKey("EnergyInterval") ? int.Parse(config["EnergyInterval"]) : 5000;
}

private void LoadHistory()
{
// Any failure ends the load quietly, keeping whatever rows were already added.
try {
EnergyLogs.Clear();
using var conn = _dbManager.GetConnection();
conn.Open();
// Newest first, which matches the order the polling loop keeps by inserting at index 0.
using var cmd = new SqlCommand("SELECT TOP 50 Timestamp, Voltage_Avg_LN, Voltage_Avg_LL, Current_Avg, Total_KW, Total_KVA FROM EnergyLog ORDER BY Timestamp DESC", conn);
using var reader = cmd.ExecuteReader();
while (reader.Read()) {
EnergyLogs.Add(new EnergyLogData {
Timestamp = reader.GetDateTime(0),
Voltage_Avg_LN = (float)reader.GetDouble(1),
Voltage_Avg_LL = (float)reader.GetDouble(2),
Current_Avg = (float)reader.GetDouble(3),
Total_KW = (float)reader.GetDouble(4),
Total_KVA = (float)reader.GetDouble(5)
});
}
} catch {}
}

private void StartPollBtn_Click(object sender, RoutedEventArgs e)
{
    StartPolling();
}

private void StopPollBtn_Click(object sender, RoutedEventArgs e)
{
    StopPolling();
}

private void StartPolling()
{
    LoadConfig();
    _cts = new CancellationTokenSource();
    // Start is disabled while polling, so a second loop cannot be launched from the button.
    StartPollBtn.IsEnabled = false;
    StopPollBtn.IsEnabled = true;
    StopPollBtn.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
    StatusTxt.Text = "Status: Polling";
    StatusTxt.Foreground = new SolidColorBrush(Color.FromRgb(46, 204, 113));
    
    // Task.Run keeps the blocking serial reads off the UI thread; the returned task is discarded.
    _ = Task.Run(() => PollMeterAsync(_cts.Token));
}

private void StopPolling()
{
    // Cancel only signals the loop: a cycle already reading finishes, and a pending Task.Delay
    // ends at once.
    _cts?.Cancel();
    StartPollBtn.IsEnabled = true;
    StopPollBtn.IsEnabled = false;
    StopPollBtn.Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xE8));
    StatusTxt.Text = "Status: Stopped";
    StatusTxt.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60));
}

// Helper to extract float with endianness from 2 registers (4 bytes)
private float ParseDynamicFloat(ushort[] registers, string endianness)
{
    // Each 16-bit register is split into its high and low bytes: b0 and b1 come from the first
    // register, b2 and b3 from the second.
    byte b0 = (byte)(registers[0] >> 8);
    byte b1 = (byte)(registers[0] & 0xFF);
    byte b2 = (byte)(registers[1] >> 8);
    byte b3 = (byte)(registers[1] & 0xFF);

    byte[] buf = new byte[4];

    // buf is built least-significant byte first for BitConverter. In "ABCD", registers 0x4148 and
    // 0x0000 give buf 00 00 48 41, which is 12.5f. Any unrecognised name falls to the CDAB branch,
    // where registers 0x0000 and 0x4148 give the same 12.5f.
    if (endianness == "BigEndian" || endianness == "ABCD") {
        buf[0] = b3; buf[1] = b2; buf[2] = b1; buf[3] = b0;
    } else if (endianness == "LittleEndian" || endianness == "DCBA") {
        buf[0] = b0; buf[1] = b1; buf[2] = b2; buf[3] = b3;
    } else if (endianness == "ByteSwap" || endianness == "BADC") {
        buf[0] = b2; buf[1] = b3; buf[2] = b0; buf[3] = b1;
    } else {
        // WordSwap (CDAB)
        buf[0] = b1; buf[1] = b0; buf[2] = b3; buf[3] = b2;
    }
    
    // On a big-endian host the bytes are reversed, so ToSingle still sees the layout built above.
    if (!BitConverter.IsLittleEndian)
        Array.Reverse(buf);

    return BitConverter.ToSingle(buf, 0);
}

private float ReadFloatParam(ModbusSerialMaster master, byte slaveId, int address, string endianness)
{
    ushort[] regs;
    ushort addr0 = (ushort)address;
    // 3xxxx and 4xxxx addresses are treated as 1-based register numbers, e.g. 30006 reads input
    // register offset 5 and 40001 reads holding offset 0. Any other value is used directly as a
    // holding-register offset. Every read fetches two registers for one float.
    if (address >= 40000 && address < 50000) {
        addr0 = (ushort)(address - 40001);
        regs = master.ReadHoldingRegisters(slaveId, addr0, 2);
    } else if (address >= 30000 && address < 40000) {
        addr0 = (ushort)(address - 30001);
        regs = master.ReadInputRegisters(slaveId, addr0, 2);
    } else {
        regs = master.ReadHoldingRegisters(slaveId, addr0, 2);
    }
    return ParseDynamicFloat(regs, endianness);
}

private async Task PollMeterAsync(CancellationToken token)
{
    // Load dynamic addresses
    var config = _dbManager.GetGlobalConfig();
    // Register addresses and byte order are read once per polling start; the defaults apply when a
    // key is absent, and int.Parse throws on a non-numeric value.
    int regVln = config.ContainsKey("Reg_V_LN") ? int.Parse(config["Reg_V_LN"]) : 30006;
    int regVll = config.ContainsKey("Reg_V_LL") ? int.Parse(config["Reg_V_LL"]) : 30014;
    int regIavg = config.ContainsKey("Reg_I_Avg") ? int.Parse(config["Reg_I_Avg"]) : 30022;
    int regKw = config.ContainsKey("Reg_KW") ? int.Parse(config["Reg_KW"]) : 30042;
    int regKva = config.ContainsKey("Reg_KVA") ? int.Parse(config["Reg_KVA"]) : 30044;
    int regKwh = config.ContainsKey("Reg_KWH") ? int.Parse(config["Reg_KWH"]) : 30060;
    int regKvah = config.ContainsKey("Reg_KVAH") ? int.Parse(config["Reg_KVAH"]) : 30064;
    string endianness = config.ContainsKey("EndianFormat") ? config["EndianFormat"] : "WordSwap";
    
    // The line settings are fixed at 9600 baud, 8 data bits, no parity and one stop bit; only the
    // port name comes from configuration.
    using (var port = new SerialPort(_portName)) 
    {
        port.BaudRate = 9600;
        port.DataBits = 8;
        port.Parity = Parity.None;
        port.StopBits = StopBits.One;
        
        var master = ModbusSerialMaster.CreateRtu(port);
        master.Transport.ReadTimeout = 1000;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // The port opens lazily, so a cycle after an error reopens the port closed in the
                // catch block.
                if (!port.IsOpen) port.Open();

                // Read dynamic registers
                float v_avg_ln = (float)Math.Round(ReadFloatParam(master, (byte)_slaveId, regVln, endianness), 2);
                // All seven reads run one after another and are rounded to two decimals. A failure
                // or timeout in any of them skips the whole cycle, so nothing is saved or shown
                // for it.
                float v_avg_ll = (float)Math.Round(ReadFloatParam(master, (byte)_slaveId, regVll, endianness), 2);
                float i_avg = (float)Math.Round(ReadFloatParam(master, (byte)_slaveId, regIavg, endianness), 2);
                float kw_total = (float)Math.Round(ReadFloatParam(master, (byte)_slaveId, regKw, endianness), 2);
                float kva_total = (float)Math.Round(ReadFloatParam(master, (byte)_slaveId, regKva, endianness), 2);
                float kwh_total = (float)Math.Round(ReadFloatParam(master, (byte)_slaveId, regKwh, endianness), 2);
                float kvah_total = (float)Math.Round(ReadFloatParam(master, (byte)_slaveId, regKvah, endianness), 2);

                // Save to DB
                _dbManager.InsertEnergyLog(v_avg_ln, v_avg_ll, i_avg, kw_total, kva_total, kwh_total, kvah_total);

                // Update UI
                Dispatcher.Invoke(() => {
                    // Invoke blocks the polling thread until the UI update finishes. The energy
                    // totals only reach the grid row, not the value text blocks.
                    ValVln.Text = v_avg_ln.ToString("N2");
                    ValVll.Text = v_avg_ll.ToString("N2");
                    ValIavg.Text = i_avg.ToString("N2");
                    ValKw.Text = kw_total.ToString("N2");
                    ValKva.Text = kva_total.ToString("N2");
                    LastUpdateTxt.Text = "Last Update: " + DateTime.Now.ToString("HH:mm:ss");
                    // A good cycle after an error clears the retrying status.
                    StatusTxt.Text = "Status: Polling";
                    StatusTxt.Foreground = new SolidColorBrush(Color.FromRgb(46, 204, 113));

                    // Add to grid and maintain size
                    EnergyLogs.Insert(0, new EnergyLogData {
                        Timestamp = DateTime.Now,
                        Voltage_Avg_LN = v_avg_ln,
                        Voltage_Avg_LL = v_avg_ll,
                        Current_Avg = i_avg,
                        Total_KW = kw_total,
                        Total_KVA = kva_total,
                        Total_KWH = kwh_total,
                        Total_KVAH = kvah_total
                    });
                    // After inserting at index 0, removing index 50 drops the oldest entry and
                    // keeps the 50 newest.
                    if (EnergyLogs.Count > 50) EnergyLogs.RemoveAt(50);
                });
            }
            catch (Exception)
            {
                // Closing the port after a failure makes the next cycle open it again; errors from
                // Close are ignored.
                if (port.IsOpen) try { port.Close(); } catch {}
                Dispatcher.Invoke(() => {
                    StatusTxt.Text = "Status: Error (Retrying...)";
                    StatusTxt.Foreground = new SolidColorBrush(Color.FromRgb(230, 126, 34));
                });
            }
            
            // The wait starts after the reads, so one cycle takes the interval plus the read time.
            // A cancelled token makes Task.Delay throw outside the try, which ends the task and
            // disposes the port through the using block.
            await Task.Delay(_intervalMs, token);
        }
    }
}

private void Window_Closing(object sender, CancelEventArgs e)
{
    StopPolling();
}
}
}
