using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using Modbus.Device;

namespace EltaTo
{
    /// <summary>
    /// The two-axis laser splitter. A Modbus RTU master polls the flat-wire micrometers on one serial
    /// bus (input registers 0 and 1 hold RawX and RawY) and relays their latest readings to every
    /// enabled output: a Modbus RTU slave on the internal end of a com0com pair (COM_SERIAL), a Modbus
    /// TCP server (TCP_MODBUS, unit id = slave id) or a stream of JSON lines (TCP_JSON).
    /// </summary>
    public class LaserSplitterService
    {
        /// <summary>The splitter's own config file, kept in the program's folder.</summary>
        public static string ConfigFilePath => Path.Combine(AppContext.BaseDirectory, "LaserSplitterConfig.json");

        private sealed class SlaveState
        {
            public int RawX, RawY;
            public double X, Y;
            public DateTime Time;
            public bool Online, Simulated;
        }

        private sealed class OutputRuntime
        {
            public SplitterOutputConfig Config;
            public string Status;
            public long Tx;
            public SerialPort Serial;
            public TcpListener Listener;
            public readonly List<TcpClient> Clients = new List<TcpClient>();
        }

        private readonly object _lock = new object();
        private readonly Dictionary<int, SlaveState> _states = new Dictionary<int, SlaveState>();
        private readonly List<OutputRuntime> _outputs = new List<OutputRuntime>();
        private readonly List<Thread> _threads = new List<Thread>();
        private readonly ManualResetEvent _stopSignal = new ManualResetEvent(false);
        private SerialPort _inputSerial;
        private volatile bool _running;
        private volatile string _inputStatus;

        public LaserSplitterService()
        {
            Config = LoadConfig(out string error);
            _inputStatus = error == null ? "Stopped" : "Stopped (config file unreadable, defaults in use: " + error + ")";
        }

        /// <summary>The live config; the UI changes it in place and then calls SaveConfig.</summary>
        public LaserSplitterConfig Config { get; private set; }

        public bool IsRunning => _running;

        public string StatusMessage
        {
            get
            {
                int failed;
                lock (_lock) failed = _outputs.Count(o => o.Status.StartsWith("ERROR"));
                return failed == 0 ? _inputStatus : $"{_inputStatus} | {failed} output(s) failed";
            }
        }

        /// <summary>The total of clients connected to all TCP outputs.</summary>
        public int ConnectedTcpClients
        {
            get { lock (_lock) return _outputs.Sum(o => o.Clients.Count); }
        }

        private static LaserSplitterConfig LoadConfig(out string error)
        {
            error = null;
            LaserSplitterConfig cfg = null;
            try
            {
                if (File.Exists(ConfigFilePath))
                    cfg = JsonSerializer.Deserialize<LaserSplitterConfig>(File.ReadAllText(ConfigFilePath));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // An explicit null in the file must not leave the UI without a config or its lists.
            cfg ??= new LaserSplitterConfig();
            // The lists are never null after loading, so every caller can enumerate them without a
            // check.
            cfg.outputPorts ??= new List<SplitterOutputConfig>();
            cfg.micrometers ??= new List<SplitterMicrometerNode>();
            return cfg;
        }

        public void SaveConfig(LaserSplitterConfig cfg)
        {
            // Config is replaced even when the write fails; the failure shows only in the status.
            Config = cfg;
            try
            {
                // No naming policy: the JSON keys are the property names exactly.
                File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                _inputStatus = "Config could not be saved: " + ex.Message;
            }
        }

        // ----------------------------------------------------------------------
        // Start / Stop
        // ----------------------------------------------------------------------

        public void Start()
        {
            if (_running) return;
            try
            {
                var cfg = Config;
                // The poll loop gets copies of the nodes, so edits the UI makes to Config while
                // running do not reach it. Simulation mode forces every node to simulated.
                var nodes = cfg.micrometers.Select(m => new SplitterMicrometerNode { slaveId = m.slaveId, name = m.name, nominalX = m.nominalX, nominalY = m.nominalY, simulated = cfg.simulationMode || m.simulated }).ToList();
                bool needsPort = nodes.Any(n => !n.simulated);
                Parity parity = ParseParity(cfg.inputParity);

                lock (_lock)
                {
                    _states.Clear();
                    _outputs.Clear();
                    // _running is set before any worker starts, because each loop exits as soon as
                    // it reads false.
                    _running = true;
                }
                // Resets the stop signal so the poll loop's wait is not cut short by the previous
                // Stop.
                _stopSignal.Reset();
                _inputStatus = needsPort
                    ? $"Running: opening {cfg.inputPort} @ {cfg.inputBaudRate} bps"
                    : $"Running (simulation): {nodes.Count} micrometer(s)";

                foreach (var o in cfg.outputPorts)
                {
                    // Every runtime, including disabled ones, gets a non-null Status, because
                    // StatusMessage and GetDiagnostics call StartsWith on it.
                    var rt = new OutputRuntime { Config = o, Status = o.enabled ? "ACTIVE" : "DISABLED" };
                    lock (_lock) _outputs.Add(rt);
                    if (!o.enabled) continue;
                    try
                    {
                        if (o.type == "COM_SERIAL")
                        {
                            if (string.IsNullOrWhiteSpace(o.internalPort))
                                throw new InvalidOperationException($"no companion port set for {o.targetPort}");
                            // COM_SERIAL outputs use the same parity as the input bus. The 50 ms
                            // read timeout is what detects a pause in the traffic.
                            rt.Serial = new SerialPort(o.internalPort.Trim(), o.baudRate, parity, 8, StopBits.One) { ReadTimeout = 50 };
                            rt.Serial.Open();
                            Spawn(() => SerialSlaveLoop(rt));
                        }
                        else if (o.type == "TCP_MODBUS" || o.type == "TCP_JSON")
                        {
                            // A targetPort that is not a number makes int.Parse throw. Only this
                            // output is then marked ERROR; the others still start.
                            rt.Listener = new TcpListener(IPAddress.Any, int.Parse(o.targetPort.Trim()));
                            rt.Listener.Start();
                            Spawn(() => AcceptLoop(rt));
                        }
                        else
                        {
                            throw new InvalidOperationException("unknown output type " + o.type);
                        }
                    }
                    catch (Exception ex)
                    {
                        rt.Status = "ERROR: " + ex.Message;
                    }
                }

                // The poll loop starts last, after every output has been created or has failed.
                Spawn(() => PollLoop(cfg.inputPort, cfg.inputBaudRate, parity, cfg.divisor, cfg.pollIntervalMs, nodes, needsPort));
            }
            catch (Exception ex)
            {
                _inputStatus = "Start failed: " + ex.Message;
                Stop();
                // Stop overwrites the status with "Stopped", so the failure message is set again
                // afterwards.
                _inputStatus = "Start failed: " + ex.Message;
            }
        }

        public void Stop()
        {
            List<Thread> threads;
            List<OutputRuntime> outputs;
            SerialPort input;
            lock (_lock)
            {
                // _running is cleared before any port or socket is closed, so the worker loops
                // treat the resulting exceptions as a stop rather than recording them as an output
                // ERROR.
                _running = false;
                threads = _threads.ToList();
                _threads.Clear();
                outputs = _outputs.ToList();
                _outputs.Clear();
                input = _inputSerial;
                _inputSerial = null;
                // Marks every slave offline so nothing reports a reading from a stopped bus.
                foreach (var s in _states.Values) s.Online = false;
            }
            // Wakes the poll loop out of its wait between cycles.
            _stopSignal.Set();

            // Closing the ports and sockets ends the blocking reads and accepts of the worker threads.
            input?.Dispose();
            foreach (var rt in outputs)
            {
                rt.Listener?.Stop();
                rt.Serial?.Dispose();
                lock (_lock)
                {
                    foreach (var c in rt.Clients) c.Close();
                    rt.Clients.Clear();
                }
            }
            // Waits up to 3 s per thread. The threads are background threads, so one that is still
            // blocked does not keep the process alive.
            foreach (var t in threads) t.Join(3000);
            _inputStatus = "Stopped";
        }

        private void Spawn(Action body)
        {
            var t = new Thread(() => body()) { IsBackground = true, Name = "LaserSplitter" };
            lock (_lock) _threads.Add(t);
            t.Start();
        }

        private static Parity ParseParity(string parity)
        {
            // Only the first letter counts ("Even" and "e" both give Even). Null, empty or unknown
            // text gives None.
            switch ((parity ?? "N").Trim().ToUpperInvariant().FirstOrDefault())
            {
                case 'E': return Parity.Even;
                case 'O': return Parity.Odd;
                case 'M': return Parity.Mark;
                case 'S': return Parity.Space;
                default: return Parity.None;
            }
        }

        // ----------------------------------------------------------------------
        // Input: poll the micrometers
        // ----------------------------------------------------------------------

        private void PollLoop(string portName, int baud, Parity parity, double divisor, int intervalMs, List<SplitterMicrometerNode> nodes, bool needsPort)
        {
            var rng = new Random();
            SerialPort port = null;
            ModbusSerialMaster master = null;
            try
            {
                while (_running)
                {
                    var watch = Stopwatch.StartNew();
                    // After a failed open, the port is retried once per cycle. Simulated nodes
                    // keep being served in the meantime.
                    if (needsPort && port == null)
                    {
                        try
                        {
                            // A request written while Stop closes the port can wait for ever without a write timeout.
                            lock (_lock)
                            {
                                // Taking the lock here pairs with Stop: either Stop sees the new
                                // port in _inputSerial and disposes it, or this loop sees _running
                                // already false and opens nothing, so no port stays open after
                                // Stop.
                                if (!_running) break;
                                port = _inputSerial = new SerialPort(portName, baud, parity, 8, StopBits.One) { WriteTimeout = 200 };
                                port.Open();
                            }
                            master = ModbusSerialMaster.CreateRtu(port);
                            // A silent slave costs up to this timeout, so one cycle can take about
                            // nodes × max(200, interval) ms.
                            master.Transport.ReadTimeout = Math.Max(200, intervalMs);
                            _inputStatus = $"Running: polling {portName} @ {baud} bps, {nodes.Count} micrometer(s)";
                        }
                        catch (Exception ex)
                        {
                            if (!_running) break;
                            _inputStatus = $"Running, but input {portName} could not be opened: {ex.Message}";
                            // ReleaseInput disposes the port only if Stop has not already taken it
                            // from _inputSerial.
                            ReleaseInput(port);
                            port = null;
                        }
                    }

                    foreach (var node in nodes)
                    {
                        if (!_running) break;
                        int rawX = 0, rawY = 0;
                        bool online = false;
                        if (node.simulated)
                        {
                            // Test data: within ±0.01 mm of the nominal size.
                            rawX = (int)Math.Round((node.nominalX + (rng.NextDouble() - 0.5) * 0.02) * divisor);
                            rawY = (int)Math.Round((node.nominalY + (rng.NextDouble() - 0.5) * 0.02) * divisor);
                            online = true;
                        }
                        else if (port != null)
                        {
                            try
                            {
                                // Reads input registers 0 and 1 of this slave, which hold RawX and
                                // RawY as unsigned 16-bit values.
                                ushort[] regs = master.ReadInputRegisters((byte)node.slaveId, 0, 2);
                                rawX = regs[0];
                                rawY = regs[1];
                                online = true;
                            }
                            catch (Exception)
                            {
                                // No answer, a bad frame or an exception response: the slave is offline.
                            }
                        }
                        lock (_lock)
                        {
                            // A slave's state is created on its first poll. Until then it is
                            // absent, and the readers use their defaults.
                            if (!_states.TryGetValue(node.slaveId, out var s)) _states[node.slaveId] = s = new SlaveState();
                            // On a failed poll only Online and Simulated change. The previous
                            // values and Time are kept.
                            s.Online = online;
                            s.Simulated = node.simulated;
                            if (online)
                            {
                                s.RawX = rawX;
                                s.RawY = rawY;
                                // With divisor 1000, a raw value of 1502 gives 1.502.
                                s.X = rawX / divisor;
                                s.Y = rawY / divisor;
                                s.Time = DateTime.Now;
                            }
                        }
                    }

                    if (!_running) break;
                    BroadcastJson(nodes);
                    // Waits for whatever is left of the interval, but at least 10 ms. With a 100
                    // ms interval, a 70 ms cycle waits 30 ms and a 150 ms cycle waits 10 ms. Stop
                    // sets the signal, which ends the wait at once.
                    _stopSignal.WaitOne(Math.Max(10, intervalMs - (int)watch.ElapsedMilliseconds));
                }
            }
            finally
            {
                // Runs on every exit path, including the breaks taken when Stop runs during an
                // open.
                ReleaseInput(port);
            }
        }

        /// <summary>Disposes the input port unless Stop has taken it already: whichever takes it from the field disposes it.</summary>
        private void ReleaseInput(SerialPort port)
        {
            lock (_lock)
            {
                if (port == null || _inputSerial != port) return;
                _inputSerial = null;
            }
            port.Dispose();
        }

        // ----------------------------------------------------------------------
        // Outputs
        // ----------------------------------------------------------------------

        /// <summary>Answers one Modbus request PDU for a unit from that slave's latest reading.</summary>
        private byte[] AnswerPdu(byte unit, byte[] pdu)
        {
            byte fc = pdu.Length > 0 ? pdu[0] : (byte)0;
            // Exception codes: 0x01 means the function is not supported, 0x03 means the request is
            // too short, and 0x02 means the address is out of range. An empty PDU is answered as
            // function 0.
            if (fc != 3 && fc != 4) return new byte[] { (byte)(fc | 0x80), 0x01 };
            if (pdu.Length < 5) return new byte[] { (byte)(fc | 0x80), 0x03 };
            int start = (pdu[1] << 8) | pdu[2], count = (pdu[3] << 8) | pdu[4];
            // Only registers 0 (RawX) and 1 (RawY) exist, so the valid requests are start 0 count
            // 1 or 2, and start 1 count 1. Both fields are at most 65535, so the sum cannot
            // overflow.
            if (count == 0 || start + count > 2) return new byte[] { (byte)(fc | 0x80), 0x02 };

            int[] regs;
            lock (_lock)
            {
                // A unit that has never been polled, or whose last poll failed, gets exception
                // 0x0B rather than stale values.
                if (!_states.TryGetValue(unit, out var s) || !s.Online)
                    return new byte[] { (byte)(fc | 0x80), 0x0B }; // gateway target failed to respond
                regs = new[] { s.RawX, s.RawY };
            }
            var answer = new byte[2 + count * 2];
            answer[0] = fc;
            answer[1] = (byte)(count * 2);
            for (int i = 0; i < count; i++)
            {
                // Simulated raw values come from nominal * divisor and can fall outside 0..65535;
                // they are clamped so they fit one register. Values read from a real device are
                // already in that range.
                ushort v = (ushort)Math.Clamp(regs[start + i], 0, ushort.MaxValue);
                answer[2 + i * 2] = (byte)(v >> 8);
                answer[3 + i * 2] = (byte)v;
            }
            return answer;
        }

        private static ushort Crc16(byte[] data, int length)
        {
            // This is the Modbus RTU CRC (initial value 0xFFFF, reflected polynomial 0xA001). The
            // low byte is sent first, as in the checks at 415 and 426.
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// The Modbus RTU slave on the internal end of a com0com pair. Read requests (function 3 or 4)
        /// are 8 bytes; bytes that do not start a frame with a valid CRC are skipped, and a pause in the
        /// traffic drops a partial frame.
        /// </summary>
        private void SerialSlaveLoop(OutputRuntime rt)
        {
            var buffer = new List<byte>();
            var chunk = new byte[256];
            while (_running)
            {
                int n;
                try
                {
                    n = rt.Serial.Read(chunk, 0, chunk.Length);
                }
                catch (TimeoutException)
                {
                    // A read timeout means a 50 ms pause on the line, and a partial frame left
                    // over from before the pause is discarded.
                    buffer.Clear();
                    continue;
                }
                catch (Exception ex)
                {
                    if (_running) rt.Status = "ERROR: " + ex.Message;
                    return;
                }
                buffer.AddRange(chunk.Take(n));
                // Only 8-byte requests are recognised. A frame of any other length never matches
                // the CRC check at 8 bytes, so it is dropped one byte at a time until a valid
                // frame starts or a timeout clears the buffer.
                while (buffer.Count >= 8)
                {
                    byte[] frame = buffer.GetRange(0, 8).ToArray();
                    ushort crc = Crc16(frame, 6);
                    if (frame[6] != (byte)crc || frame[7] != (byte)(crc >> 8))
                    {
                        buffer.RemoveAt(0);
                        continue;
                    }
                    buffer.RemoveRange(0, 8);
                    // The PDU is the function code, 2 bytes of start address and 2 bytes of count;
                    // frame[0] is the unit id.
                    byte[] pdu = AnswerPdu(frame[0], frame.Skip(1).Take(5).ToArray());
                    // The reply is the unit id, then the PDU, then 2 CRC bytes.
                    var reply = new byte[pdu.Length + 3];
                    reply[0] = frame[0];
                    pdu.CopyTo(reply, 1);
                    crc = Crc16(reply, reply.Length - 2);
                    reply[^2] = (byte)crc;
                    reply[^1] = (byte)(crc >> 8);
                    try
                    {
                        rt.Serial.Write(reply, 0, reply.Length);
                        Interlocked.Increment(ref rt.Tx);
                    }
                    catch (Exception ex)
                    {
                        if (_running) rt.Status = "ERROR: " + ex.Message;
                        return;
                    }
                }
            }
        }

        private void AcceptLoop(OutputRuntime rt)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = rt.Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                // NoDelay sends short replies at once. SendTimeout limits how long one stalled
                // client can block BroadcastJson or its own loop, to about 1 s.
                client.NoDelay = true;
                client.SendTimeout = 1000;
                lock (_lock)
                {
                    // This check and the Spawn below run under the same lock that Stop uses to
                    // clear _running and copy _threads, so no client thread can start after Stop
                    // has taken its list of threads to join.
                    if (!_running)
                    {
                        client.Close();
                        return;
                    }
                    rt.Clients.Add(client);
                    // JSON clients get no thread of their own; BroadcastJson is the only code that
                    // writes to them.
                    if (rt.Config.type == "TCP_MODBUS") Spawn(() => ModbusTcpClientLoop(rt, client));
                }
            }
        }

        /// <summary>Serves one Modbus TCP client: MBAP header (transaction, protocol, length, unit) + PDU.</summary>
        private void ModbusTcpClientLoop(OutputRuntime rt, TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var head = new byte[7];
                while (_running)
                {
                    // ReadExactly throws when the client disconnects or Stop closes the socket,
                    // which ends the loop.
                    stream.ReadExactly(head);
                    // The MBAP length counts the unit id plus the PDU, so at least 2 bytes are
                    // needed for a function code. A value above 254 ends the session instead of
                    // allocating from an unchecked length.
                    int length = (head[4] << 8) | head[5];
                    if (length < 2 || length > 254) break;
                    var pdu = new byte[length - 1];
                    stream.ReadExactly(pdu);
                    byte[] answer = AnswerPdu(head[6], pdu);
                    var reply = new byte[7 + answer.Length];
                    // Copies the transaction id and protocol id so the client can match this reply
                    // to its request.
                    Array.Copy(head, reply, 4);
                    // The reply length is the unit id byte plus the answer. For a 2-register read
                    // that is 1 + 6 = 7.
                    reply[4] = (byte)((answer.Length + 1) >> 8);
                    reply[5] = (byte)(answer.Length + 1);
                    reply[6] = head[6];
                    answer.CopyTo(reply, 7);
                    stream.Write(reply);
                    Interlocked.Increment(ref rt.Tx);
                }
            }
            catch (Exception)
            {
                // The client left or the splitter stopped.
            }
            // This cleanup runs both when the client leaves and when the splitter stops.
            lock (_lock) rt.Clients.Remove(client);
            client.Close();
        }

        /// <summary>Sends one JSON line with every reading to each client of each TCP_JSON output.</summary>
        private void BroadcastJson(List<SplitterMicrometerNode> nodes)
        {
            List<(OutputRuntime Output, TcpClient Client)> targets;
            lock (_lock)
            {
                // The targets are copied under the lock so the writes below, which can block up to
                // the send timeout, happen outside it.
                targets = _outputs.Where(o => o.Config.type == "TCP_JSON").SelectMany(o => o.Clients.Select(c => (o, c))).ToList();
                // When no JSON client is connected, nothing is serialized.
                if (targets.Count == 0) return;
            }
            var readings = new List<object>();
            lock (_lock)
            {
                foreach (var n in nodes)
                {
                    _states.TryGetValue(n.slaveId, out var s);
                    // A node that has not been polled yet is sent as 0 × 0, offline, with time
                    // DateTime.MinValue.
                    double x = s?.X ?? 0, y = s?.Y ?? 0;
                    // For example, x 1.502 and y 0.498 give area 0.747996, which rounds to 0.748.
                    readings.Add(new { slaveId = n.slaveId, name = n.name, x, y, area = Math.Round(x * y, 3), online = s?.Online ?? false, time = s?.Time ?? DateTime.MinValue });
                }
            }
            // One JSON array per poll cycle, ended by a newline.
            byte[] line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(readings) + "\n");
            foreach (var (output, client) in targets)
            {
                try
                {
                    client.GetStream().Write(line);
                    Interlocked.Increment(ref output.Tx);
                }
                catch (Exception)
                {
                    // A client whose write fails is dropped. The remaining clients still receive
                    // the line.
                    lock (_lock) output.Clients.Remove(client);
                    client.Close();
                }
            }
        }

        // ----------------------------------------------------------------------
        // Snapshots for the UI
        // ----------------------------------------------------------------------

        /// <summary>One new reading per configured micrometer, in config order.</summary>
        public List<SplitterLiveReading> GetLiveReadings()
        {
            var cfg = Config;
            var list = new List<SplitterLiveReading>();
            lock (_lock)
            {
                foreach (var m in cfg.micrometers)
                {
                    _states.TryGetValue(m.slaveId, out var s);
                    list.Add(new SplitterLiveReading
                    {
                        SlaveId = m.slaveId,
                        Name = m.name,
                        NominalX = m.nominalX,
                        NominalY = m.nominalY,
                        RawX = s?.RawX ?? 0,
                        RawY = s?.RawY ?? 0,
                        X = s?.X ?? 0,
                        Y = s?.Y ?? 0,
                        LastUpdated = s?.Time ?? DateTime.MinValue,
                        IsOnline = _running && s != null && s.Online,
                        IsSimulated = s?.Simulated ?? (cfg.simulationMode || m.simulated)
                    });
                }
            }
            return list;
        }

        /// <summary>One new row per configured output, in config order.</summary>
        public List<SplitterOutputRow> GetOutputRows()
        {
            var rows = new List<SplitterOutputRow>();
            lock (_lock)
            {
                foreach (var o in Config.outputPorts)
                {
                    // Outputs are matched by reference to the objects Start used. A config
                    // replaced through SaveConfig shows its outputs as STOPPED until the next
                    // Start.
                    var rt = _outputs.FirstOrDefault(r => ReferenceEquals(r.Config, o));
                    bool serial = o.type == "COM_SERIAL";
                    string status = rt == null ? (o.enabled ? "STOPPED" : "DISABLED") : rt.Status;
                    if (rt != null && !serial && status == "ACTIVE") status = $"LISTENING ({rt.Clients.Count} client(s))";
                    rows.Add(new SplitterOutputRow
                    {
                        Id = o.id,
                        RelayType = o.type,
                        OutputPort = o.targetPort,
                        PairBridge = serial ? $"{o.targetPort} <-> {o.internalPort}" : "—",
                        BaudOrProto = serial ? $"{o.baudRate} bps" : (o.type == "TCP_MODBUS" ? "Modbus TCP" : "JSON lines"),
                        Label = o.label,
                        LiveStatus = status,
                        RelayedTx = rt == null ? 0 : Interlocked.Read(ref rt.Tx)
                    });
                }
            }
            return rows;
        }

        public SplitterDiagnosticReport GetDiagnostics()
        {
            var cfg = Config;
            var (physical, virtualPorts, ghost) = ClassifySystemPorts();
            var present = new HashSet<string>(ScanAvailablePorts(), StringComparer.OrdinalIgnoreCase);
            string input = (cfg.inputPort ?? "").Trim().ToUpperInvariant();
            var errors = new List<(string Title, string Details, string Steps)>();
            var warnings = new List<(string Title, string Details, string Steps)>();

            // An input port that is missing counts as an error only when some micrometer actually
            // needs the bus.
            if (!cfg.simulationMode && cfg.micrometers.Any(m => !m.simulated) && !present.Contains(input))
            {
                errors.Add(($"Input port {input} not found",
                    $"The micrometer bus is set to {input}, but Windows does not list that port.",
                    "1. Plug in the RS-485 adapter and check Device Manager > Ports (COM & LPT).\n2. Select the detected port as input and press Apply.\n3. Or turn Simulation ON to test without hardware."));
            }
            foreach (var o in cfg.outputPorts.Where(o => o.enabled && o.type == "COM_SERIAL"))
            {
                string target = o.targetPort.Trim().ToUpperInvariant(), companion = (o.internalPort ?? "").Trim().ToUpperInvariant();
                // Only the first issue that applies is reported per output: the input conflict
                // first, then a physical port, then a missing pair.
                if (target == input || companion == input)
                {
                    errors.Add(($"Output {target} uses the input port",
                        $"The relay pair {target} <-> {companion} includes {input}, which the micrometer bus needs.",
                        "Run Auto-Fix, or delete this output and add it on a free port (e.g. COM3)."));
                }
                else if (physical.ContainsKey(target) || physical.ContainsKey(companion))
                {
                    errors.Add(($"Output {target} is on a physical port",
                        $"{(physical.ContainsKey(target) ? target : companion)} belongs to a hardware adapter, so no virtual pair can use it.",
                        "Run Auto-Fix, or delete this output and add it on a free port."));
                }
                else if (!present.Contains(target) || !present.Contains(companion))
                {
                    warnings.Add(($"Virtual pair {target} <-> {companion} not present",
                        $"The program on {target} cannot connect until the com0com pair exists.",
                        "Press 'Register Virtual Ports' (administrator) or run Auto-Fix."));
                }
            }
            lock (_lock)
            {
                foreach (var rt in _outputs.Where(r => r.Status.StartsWith("ERROR")))
                {
                    errors.Add(($"Output {rt.Config.targetPort} could not start", rt.Status,
                        "Close the program that holds the port, or choose another port, then restart the splitter."));
                }
                if (_running)
                {
                    // Only micrometers polled at least once can be reported offline.
                    foreach (var m in cfg.micrometers.Where(m => _states.TryGetValue(m.slaveId, out var s) && !s.Online))
                    {
                        warnings.Add(($"Slave #{m.slaveId} ({m.name}) is offline",
                            $"Slave {m.slaveId} does not answer on {input} @ {cfg.inputBaudRate} bps.",
                            "Check the RS-485 wiring, the micrometer's slave id, baud rate and parity."));
                    }
                }
            }

            var report = new SplitterDiagnosticReport
            {
                PhysicalPortsSummary = physical.Count > 0 ? string.Join(", ", physical.Keys.OrderBy(PortNumber)) : "None",
                VirtualPortsSummary = virtualPorts.Count > 0 ? string.Join(", ", virtualPorts.Keys.OrderBy(PortNumber)) : "None",
                GhostPortsSummary = ghost.Count > 0 ? string.Join(", ", ghost.Keys.OrderBy(PortNumber)) : "None"
            };
            // Errors are listed before warnings, so the title always names an error when there is
            // one.
            var issues = errors.Concat(warnings).ToList();
            if (issues.Count == 0)
            {
                report.ProblemTitle = "Splitter configuration OK";
                report.SolutionSteps = _running ? "All micrometers and relay outputs are working." : "Press Start Splitter to begin relaying.";
                return report;
            }
            report.HasIssue = true;
            report.Severity = errors.Count > 0 ? "ERROR" : "WARN";
            report.ProblemTitle = issues[0].Title + (issues.Count > 1 ? $" (+{issues.Count - 1} more)" : "");
            report.ProblemDetails = string.Join("\n", issues.Select(i => i.Details));
            // Several issues share the same steps text, so each text appears only once.
            report.SolutionSteps = string.Join("\n", issues.Select(i => i.Steps).Distinct());
            return report;
        }

        // ----------------------------------------------------------------------
        // System ports
        // ----------------------------------------------------------------------

        private static int PortNumber(string name)
        {
            // Names that are not COMn, including a bare "COM", sort last.
            return name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.Substring(3), out int n) ? n : int.MaxValue;
        }

        public static string[] ScanAvailablePorts()
        {
            // Sorting by number puts COM10 after COM9; ports with the same number are then ordered
            // by name.
            return SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(PortNumber).ThenBy(p => p).ToArray();
        }

        /// <summary>The non-loopback IPv4 addresses of the network interfaces that are up.</summary>
        public static List<string> GetLocalIPv4Addresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString())
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The internal end of the com0com pair for a target: COMn gives COM(n+20), e.g. COM3 -> COM23,
        /// or the next number up when that one is avoided or is a physical port. A target that is not a
        /// COM port gives "".
        /// </summary>
        public static string AutoResolveInternalCompanionPort(string targetPort, IEnumerable<string> avoid)
        {
            string target = (targetPort ?? "").Trim().ToUpperInvariant();
            int n = PortNumber(target);
            if (n == int.MaxValue) return "";
            // avoid must not be null. The target itself and every physical port are always treated
            // as taken.
            var taken = new HashSet<string>(avoid.Where(a => a != null).Select(a => a.Trim().ToUpperInvariant()));
            taken.Add(target);
            taken.UnionWith(ClassifySystemPorts().Physical.Keys);
            // For example, COM3 gives COM23, or COM24 if COM23 is taken.
            int candidate = n + 20;
            while (taken.Contains("COM" + candidate)) candidate++;
            return "COM" + candidate;
        }

        /// <summary>
        /// The serial ports of the system by upper-case name: physical and com0com (virtual) ports from
        /// HARDWARE\DEVICEMAP\SERIALCOMM (value = device name), and ghost ports, names reserved in the
        /// ComDB that no present device uses. Empty sets outside Windows.
        /// </summary>
        public static (Dictionary<string, string> Physical, Dictionary<string, string> Virtual, Dictionary<string, string> Ghost) ClassifySystemPorts()
        {
            var physical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var virtualPorts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ghost = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!OperatingSystem.IsWindows()) return (physical, virtualPorts, ghost);

            using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
            {
                if (key != null)
                {
                    foreach (string device in key.GetValueNames())
                    {
                        if (key.GetValue(device) is string port && port.Trim().Length > 0)
                            (device.IndexOf("com0com", StringComparison.OrdinalIgnoreCase) >= 0 ? virtualPorts : physical)[port.Trim().ToUpperInvariant()] = device;
                    }
                }
            }
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\COM Name Arbiter"))
            {
                // One bit per port number, lowest bit first: bit 0 of byte 0 is COM1.
                if (key?.GetValue("ComDB") is byte[] bits)
                {
                    // For example, a first byte of 0x05 reserves COM1 and COM3.
                    for (int i = 0; i < bits.Length * 8; i++)
                    {
                        string name = "COM" + (i + 1);
                        // A ghost is a reserved number that no present device in SERIALCOMM uses.
                        if ((bits[i / 8] & (1 << (i % 8))) != 0 && !physical.ContainsKey(name) && !virtualPorts.ContainsKey(name))
                            ghost[name] = "ComDB reservation";
                    }
                }
            }
            return (physical, virtualPorts, ghost);
        }

        private static string FindSetupc()
        {
            foreach (var root in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string folder = Environment.GetFolderPath(root);
                // GetFolderPath returns an empty string when the folder does not exist.
                if (folder.Length > 0 && File.Exists(Path.Combine(folder, "com0com", "setupc.exe")))
                    return Path.Combine(folder, "com0com", "setupc.exe");
            }
            return null;
        }

        /// <summary>Runs a command line elevated (one administrator prompt) and waits for it.</summary>
        private static bool RunElevated(string command)
        {
            try
            {
                // /s strips exactly the outer quotes, so the command keeps its own quoted paths.
                using (var p = Process.Start(new ProcessStartInfo("cmd.exe", "/s /c \"" + command + "\"") { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    // Returns false if the command does not finish within 2 minutes or exits with
                    // a non-zero code.
                    return p != null && p.WaitForExit(120000) && p.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                return false; // the administrator prompt was declined or cmd.exe could not start
            }
        }

        /// <summary>
        /// Creates the com0com pair targetPort <-> internalPort for each COM_SERIAL output with
        /// com0com's setupc, elevated. Pairs whose two ports already exist as com0com ports are skipped.
        /// </summary>
        public static bool SetupVirtualComPortsElevated(List<SplitterOutputConfig> outputs)
        {
            if (!OperatingSystem.IsWindows()) return false;
            var existing = ClassifySystemPorts().Virtual;
            var commands = outputs
                .Where(o => o.type == "COM_SERIAL" && !string.IsNullOrWhiteSpace(o.internalPort))
                .Select(o => (Target: o.targetPort.Trim().ToUpperInvariant(), Companion: o.internalPort.Trim().ToUpperInvariant()))
                .Where(p => !(existing.ContainsKey(p.Target) && existing.ContainsKey(p.Companion)))
                .Select(p => $"setupc.exe --silent install PortName={p.Target} PortName={p.Companion}")
                .Distinct()
                .ToList();
            // Nothing needs installing, so this succeeds even without setupc.
            if (commands.Count == 0) return true;
            string setupc = FindSetupc();
            if (setupc == null) return false;
            // Because the commands are joined with &&, the chain stops at the first command that
            // fails.
            return RunElevated($"cd /d \"{Path.GetDirectoryName(setupc)}\" && " + string.Join(" && ", commands));
        }

        /// <summary>
        /// Removes every com0com pair and then runs CleanGhostPort.exe (beside the program) on the
        /// configured target and companion ports, so their names are free again; one elevated run.
        /// </summary>
        public static bool RemoveAllVirtualComPortsElevated()
        {
            if (!OperatingSystem.IsWindows()) return false;
            var commands = new List<string>();

            // com0com names the two ends of pair n \Device\com0com1<n> and \Device\com0com2<n>.
            var pairs = ClassifySystemPorts().Virtual.Values
                .Select(d => d.Substring(Math.Min(d.Length, d.IndexOf("com0com", StringComparison.OrdinalIgnoreCase) + 8)))
                .Where(n => n.Length > 0 && n.All(char.IsDigit))
                .Distinct()
                .ToList();
            string setupc = FindSetupc();
            bool complete = true;
            if (pairs.Count > 0 && setupc == null)
            {
                complete = false;
            }
            else if (pairs.Count > 0)
            {
                commands.Add($"cd /d \"{Path.GetDirectoryName(setupc)}\"");
                commands.AddRange(pairs.Select(n => "setupc.exe --silent remove " + n));
            }

            // The ports come from the saved file, not the live Config, so unsaved edits are not
            // cleaned.
            var ports = LoadConfig(out _).outputPorts
                .Where(o => o.type == "COM_SERIAL")
                .SelectMany(o => new[] { o.targetPort, o.internalPort })
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().ToUpperInvariant())
                .Distinct()
                .ToList();
            string cleaner = Path.Combine(AppContext.BaseDirectory, "CleanGhostPort.exe");
            // Without ports CleanGhostPort would clean its own default list, so it is not run then.
            if (ports.Count > 0 && !File.Exists(cleaner))
                complete = false;
            else if (ports.Count > 0)
                commands.Add($"\"{cleaner}\" " + string.Join(" ", ports));
            // When a tool is missing, the rest of the commands still run, but the result is false.
            return (commands.Count == 0 || RunElevated(string.Join(" && ", commands))) && complete;
        }
    }
}
