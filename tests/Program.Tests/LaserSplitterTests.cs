/*
 * Drives LaserSplitterService end to end. Simulated micrometers are streamed as JSON lines over a
 * real TCP listener or served as Modbus TCP registers. A poll thread stuck on a pseudo-terminal is
 * stopped, and the helpers for companion ports, diagnostics and the JSON config file are checked.
 * Simulated builds a stopped service whose config each test adjusts before Start. Every test that
 * starts the service stops it in a finally block, releasing its port and threads.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using EltaTo;

namespace Program.Tests;

public class LaserSplitterTests
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which is then released for the service. Another process
    /// could still take it before the service binds.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A stopped service in simulation with slaves 1 (6.0 x 2.5) and 2 (4.0 x 1.2) and one output.</summary>
    static LaserSplitterService Simulated(string type, string target)
    {
        // With a divisor of 1000, a raw register is about the nominal size times 1000. For slave
        // 2, 4.0 and 1.2 give raw values near 4000 and 1200, which the Modbus test checks within
        // ±10.
        var service = new LaserSplitterService();
        var cfg = service.Config;
        cfg.simulationMode = true;
        cfg.divisor = 1000;
        cfg.pollIntervalMs = 50;
        cfg.micrometers = new() { new() { slaveId = 1, nominalX = 6.0, nominalY = 2.5 }, new() { slaveId = 2, name = "Line 2", nominalX = 4.0, nominalY = 1.2 } };
        cfg.outputPorts = new() { new() { id = "out_test", type = type, targetPort = target } };
        return service;
    }

    static TcpClient Connect(int port)
    {
        // The five-second timeouts make a silent service fail the test instead of hanging it.
        var client = new TcpClient { ReceiveTimeout = 5000, SendTimeout = 5000 };
        client.Connect(IPAddress.Loopback, port);
        return client;
    }

    [Fact]
    public void Simulated_readings_stream_as_json_lines_and_survive_a_restart()
    {
        int port = FreePort();
        var service = Simulated("TCP_JSON", port.ToString());
        try
        {
            service.Start();
            using (var client = Connect(port))
            {
                var reader = new StreamReader(client.GetStream());
                // The first line is a JSON array with one object per configured slave, in config
                // order.
                var line = reader.ReadLine()!;
                var readings = JsonDocument.Parse(line).RootElement;
                Assert.Equal(2, readings.GetArrayLength());
                var second = readings[1];
                Assert.Equal(2, second.GetProperty("slaveId").GetInt32());
                Assert.Equal("Line 2", second.GetProperty("name").GetString());
                // The simulated readings must stay within 0.02 of the nominal size.
                Assert.InRange(second.GetProperty("x").GetDouble(), 3.98, 4.02);
                Assert.InRange(second.GetProperty("y").GetDouble(), 1.18, 1.22);
                Assert.True(second.GetProperty("online").GetBoolean());
                Assert.Equal(1, service.ConnectedTcpClients);
                reader.ReadLine(); // each line is counted before the next one is written
            }
            var live = service.GetLiveReadings();
            Assert.Equal(new[] { 1, 2 }, live.Select(r => r.SlaveId));
            Assert.All(live, r => Assert.Equal("SIMULATED", r.StatusText));
            // The area is x times y: 6.0 × 2.5 = 15, checked within ±0.1.
            Assert.InRange(live[0].Area, 14.9, 15.1);
            Assert.True(service.GetOutputRows().Single().RelayedTx > 0);

            // The window restarts the splitter at once after every change: the port must be free again.
            service.Stop();
            service.Start();
            // After the restart, the output must be listening again on the same port before the
            // client connects.
            Assert.StartsWith("LISTENING", service.GetOutputRows().Single().LiveStatus);
            using (var client = Connect(port))
                Assert.StartsWith("[", new StreamReader(client.GetStream()).ReadLine());
        }
        finally { service.Stop(); }
        Assert.Equal("STOPPED", service.GetOutputRows().Single().LiveStatus);
    }

    /// <summary>
    /// Builds a Modbus TCP frame: transaction id 0x1234, protocol 0, then a length of 6 that counts
    /// the unit byte plus the five PDU bytes. The reply's length field also counts the unit byte,
    /// so the PDU is one byte shorter. Reading two registers gives a length of 7 and a 6-byte PDU.
    /// </summary>
    static byte[] Request(NetworkStream stream, byte unit, byte function, ushort start, ushort count)
    {
        stream.Write(new byte[] { 0x12, 0x34, 0, 0, 0, 6, unit, function, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count });
        var head = new byte[7];
        stream.ReadExactly(head);
        Assert.Equal(new byte[] { 0x12, 0x34, 0, 0 }, head[..4]);
        Assert.Equal(unit, head[6]);
        var pdu = new byte[((head[4] << 8) | head[5]) - 1];
        stream.ReadExactly(pdu);
        return pdu;
    }

    [Fact]
    public void Modbus_tcp_serves_the_raw_registers_of_the_asked_unit()
    {
        int port = FreePort();
        var service = Simulated("TCP_MODBUS", port.ToString());
        try
        {
            service.Start();
            Thread.Sleep(200);
            using var client = Connect(port);
            var stream = client.GetStream();

            // Reading function 4 from unit 2 at register 0 for 2 registers returns a byte count of
            // 4, followed by RawX and RawY.
            var pdu = Request(stream, 2, 4, 0, 2);
            Assert.Equal(new byte[] { 4, 4 }, pdu[..2]);
            Assert.InRange((pdu[2] << 8) | pdu[3], 3990, 4010);
            Assert.InRange((pdu[4] << 8) | pdu[5], 1190, 1210);

            pdu = Request(stream, 1, 3, 1, 1); // holding register 1 = RawY
            Assert.Equal(new byte[] { 3, 2 }, pdu[..2]);
            Assert.InRange((pdu[2] << 8) | pdu[3], 2490, 2510);

            // Exception replies set the high bit of the function, 4 | 0x80 = 0x84. Code 0x0B,
            // gateway target failed to respond, means the unit is not configured. Code 0x02,
            // illegal data address, means the request runs past register 1.
            Assert.Equal(new byte[] { 0x84, 0x0B }, Request(stream, 9, 4, 0, 2)); // unknown unit
            Assert.Equal(new byte[] { 0x84, 0x02 }, Request(stream, 1, 4, 1, 2)); // past RawY
        }
        finally { service.Stop(); }
    }

    /// <summary>
    /// These are libc calls used to open a pseudo-terminal pair.
    /// </summary>
    [DllImport("libc")] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern int close(int fd);

    [Fact]
    public void Stop_ends_the_poll_thread_blocked_on_a_silent_input_port()
    {
        // A pseudo-terminal whose other end never answers stands in for a bus with a silent micrometer.
        int master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
        // grantpt and unlockpt make the slave side of the pair openable, and ptsname below gives
        // its device path, which becomes the input port.
        Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
        var service = new LaserSplitterService();
        try
        {
            service.Config.inputPort = Marshal.PtrToStringAnsi(ptsname(master))!;
            // A ten-second interval means the thread is blocked waiting for the one unanswered
            // reply, not sleeping between polls.
            service.Config.pollIntervalMs = 10_000;
            service.Config.micrometers = new() { new() { slaveId = 3 } };
            service.Config.outputPorts = new();
            service.Start();
            // The private thread list is copied before Stop, so the threads can still be checked
            // after Stop has run.
            var threads = ((List<Thread>)typeof(LaserSplitterService).GetField("_threads", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!).ToList();
            // Waits up to 100 × 50 ms, or five seconds, for polling to begin.
            for (int i = 0; i < 100 && !service.StatusMessage.StartsWith("Running: polling"); i++) Thread.Sleep(50);
            Assert.StartsWith("Running: polling", service.StatusMessage);
            Thread.Sleep(200); // the request goes out, so Stop finds the poll thread waiting for the answer

            service.Stop();
            // Every poll thread must have ended, so Stop has to break the blocked serial read.
            Assert.DoesNotContain(threads, t => t.IsAlive);
        }
        finally { service.Stop(); close(master); }
    }

    [Fact]
    public void Companion_port_is_twenty_up_or_the_next_free_one()
    {
        // The companion port is the port number plus 20 unless that port is already taken. COM3
        // gives COM23, because COM23 is not in the list.
        Assert.Equal("COM23", LaserSplitterService.AutoResolveInternalCompanionPort("COM3", new[] { "COM3", "COM7" }));
        // The match ignores case: "com7" gives COM27.
        Assert.Equal("COM27", LaserSplitterService.AutoResolveInternalCompanionPort("com7", new List<string> { "COM23" }));
        // COM23 and "com24" are both taken, ignoring case, so the next free port is COM25.
        Assert.Equal("COM25", LaserSplitterService.AutoResolveInternalCompanionPort("COM3", new[] { "COM23", "com24" }));
    }

    [Fact]
    public void Diagnostics_flag_an_output_on_the_input_port_before_a_missing_pair()
    {
        // The output's target is the input port itself, and this error must win over the missing
        // COM250/COM251 pair.
        var service = Simulated("COM_SERIAL", "COM250");
        service.Config.inputPort = "COM250";
        service.Config.outputPorts[0].internalPort = "COM251";
        var diag = service.GetDiagnostics();
        Assert.Equal("ERROR", diag.Severity);
        Assert.Contains("input port", diag.ProblemTitle);

        // With the target moved off the input port, only a warning for the target <-> internal
        // pair remains.
        service.Config.outputPorts[0].targetPort = "COM249";
        diag = service.GetDiagnostics();
        Assert.Equal("WARN", diag.Severity);
        Assert.Contains("COM249 <-> COM251", diag.ProblemTitle);
    }

    [Fact]
    public void Config_keeps_its_property_names_as_keys_through_save_and_load()
    {
        string path = LaserSplitterService.ConfigFilePath;
        // SaveConfig writes the real file at ConfigFilePath, so its bytes are kept here and
        // restored afterwards, or the file is deleted if there was none.
        byte[]? original = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            var service = new LaserSplitterService();
            var cfg = service.Config;
            cfg.inputPort = "COM9";
            cfg.pollIntervalMs = 250;
            cfg.outputPorts = new() { new() { id = "out_com3", targetPort = "COM3", internalPort = "COM23" } };
            cfg.micrometers = new() { new() { slaveId = 5, nominalX = 6.1 } };
            service.SaveConfig(cfg);

            string json = File.ReadAllText(path);
            // The JSON keys must be the exact property names. simulationMode is expected although
            // it was not set, so default values are written too.
            foreach (var key in new[] { "inputPort", "pollIntervalMs", "simulationMode", "outputPorts", "internalPort", "micrometers", "nominalX" })
                Assert.Contains($"\"{key}\"", json);

            // A fresh service is expected to read back the file saved above.
            var loaded = new LaserSplitterService().Config;
            Assert.Equal("COM9", loaded.inputPort);
            Assert.Equal(250, loaded.pollIntervalMs);
            Assert.Equal("COM23", loaded.outputPorts.Single().internalPort);
            Assert.Equal(6.1, loaded.micrometers.Single().nominalX);
        }
        finally
        {
            if (original != null) File.WriteAllBytes(path, original);
            else File.Delete(path);
        }
    }
}
