/*
 * Runs the built CleanGhostPort.exe under Mono against a fake machine. A temp folder stands in for
 * the registry and a text file for the DOS device table, and both paths are passed in environment
 * variables. Run writes the same fixture before every run. The tests then read back the ComDB
 * bits, the SERIALCOMM values and the DOS table to see which ports were freed and which were left
 * alone.
 */
namespace Program.Tests;

public class CleanGhostPortTests
{
    const string Arbiter = "system/currentcontrolset/control/com name arbiter";
    const string SerialComm = "hardware/devicemap/serialcomm";

    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own temp folder and
    /// a fresh fixture.
    /// </summary>
    readonly string _dir = MonoRun.TempDir();
    string Machine => Path.Combine(_dir, "LocalMachine");
    string DosTable => Path.Combine(_dir, "dos-devices.txt");

    /// <summary>Mono's registry emulation: a lower-case folder per key, its values in values.xml.</summary>
    void WriteKey(string key, params (string Name, string Type, string Data)[] values)
    {
        string dir = Path.Combine(Machine, key);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "values.xml"),
            "<values>" + string.Concat(values.Select(v => $"<value name=\"{v.Name}\" type=\"{v.Type}\">{v.Data}</value>")) + "</values>");
    }

    string ReadKey(string key) => File.ReadAllText(Path.Combine(Machine, key, "values.xml"));

    /// <summary>
    /// The arbiter key holds a single value, so the first base64 text between a closing and an
    /// opening tag is the ComDB bytes.
    /// </summary>
    byte[] ComDb() => Convert.FromBase64String(System.Text.RegularExpressions.Regex.Match(ReadKey(Arbiter), @">([A-Za-z0-9+/=]+)<").Groups[1].Value);

    /// <summary>A CH340 adapter on COM5 and a USB CDC device on COM4, ComDB bits for COM3, COM5, COM7, COM23 and COM27,
    /// SERIALCOMM values for them, and a ghost stacked over the onboard COM23.</summary>
    (int Exit, string Output) Run(params string[] args)
    {
        WriteKey("system/currentcontrolset/enum/usb/vid_1a86&pid_7523/5&1a2b&0&1/device parameters", ("PortName", "string", "COM5"));
        WriteKey("system/currentcontrolset/enum/usb/vid_2341&pid_0043/7&3c4d&0&2/device parameters", ("PortName", "string", "COM4"));
        byte[] bits = new byte[4];
        // Port N is bit (N-1)%8 of byte (N-1)/8. For example, COM23 is bit 6 of byte 2 and COM27
        // is bit 2 of byte 3. Four bytes cover COM1 to COM32.
        foreach (int port in new[] { 3, 5, 7, 23, 27 }) bits[(port - 1) / 8] |= (byte)(1 << ((port - 1) % 8));
        WriteKey(Arbiter, ("ComDB", "bytearray", Convert.ToBase64String(bits)));
        WriteKey(SerialComm,
            (@"\Device\com0com10", "string", "COM3"), (@"\Device\com0com20", "string", "COM23"),
            (@"\Device\com0com11", "string", "COM7"), (@"\Device\USBSER000", "string", "COM9"),
            (@"\Device\Serial2", "string", "COM5"), (@"\Device\USBSER001", "string", "COM4"));
        // Each line is a device name followed by its tab-separated targets. COM23 has the
        // com0com20 target in front of \Device\Serial1, which is the stacked ghost.
        File.WriteAllText(DosTable, "COM3\t\\Device\\com0com10\nCOM8\t\\Device\\Serial8\nCOM23\t\\Device\\com0com20\t\\Device\\Serial1\n");

        var env = new Dictionary<string, string> { ["MONO_REGISTRY_PATH"] = _dir, ["KERNEL32_DOS_DEVICES"] = DosTable };
        return MonoRun.Run(MonoRun.Built("CleanGhostPort", "CleanGhostPort.exe"), args, env);
    }

    /// <summary>
    /// Uses the same bit layout as the fixture writer, so the tests compare ComDB bits by port
    /// number.
    /// </summary>
    static bool Bit(byte[] db, int port) => (db[(port - 1) / 8] & (1 << ((port - 1) % 8))) != 0;

    [Fact]
    public void Targets_are_freed_and_the_physical_port_is_spared()
    {
        var (exit, output) = Run("COM3", "COM23", "COM5");

        Assert.Equal(0, exit);
        var db = ComDb();
        Assert.False(Bit(db, 3));
        Assert.False(Bit(db, 23));
        Assert.True(Bit(db, 5));
        Assert.True(Bit(db, 7));
        string serial = ReadKey(SerialComm);
        Assert.DoesNotContain("com0com10", serial);
        Assert.DoesNotContain("com0com20", serial);
        // COM9's USBSER000 entry is expected to be gone even though COM9 was not named. COM7's
        // com0com11 and COM4's USBSER001 must stay.
        Assert.DoesNotContain("USBSER000", serial);
        Assert.Contains(@"\Device\com0com11", serial);
        Assert.Contains(@"\Device\USBSER001", serial);
        // The protected COM5 keeps its bit and its SERIALCOMM value, but the value is expected
        // under the name \Device\WCHUSB0 rather than the fixture's \Device\Serial2.
        Assert.Matches(@"name=""\\Device\\WCHUSB0""\s+type=""string"">COM5<", serial);
        // COM3 loses its line. COM23 loses only its com0com20 target and keeps \Device\Serial1.
        // COM8 is untouched.
        Assert.Equal("COM8\t\\Device\\Serial8\nCOM23\t\\Device\\Serial1\n", File.ReadAllText(DosTable));
        Assert.Contains("Skipping physical port COM5 (protected)", output);
    }

    [Fact]
    public void Without_arguments_the_default_ports_are_freed()
    {
        // The default set, as the assertions show, frees COM3, COM7, COM23 and COM27, while COM5
        // stays protected.
        var (exit, _) = Run();

        Assert.Equal(0, exit);
        var db = ComDb();
        Assert.False(Bit(db, 3));
        Assert.False(Bit(db, 7));
        Assert.False(Bit(db, 23));
        Assert.False(Bit(db, 27));
        Assert.True(Bit(db, 5));
        Assert.DoesNotContain("com0com11", ReadKey(SerialComm));
        Assert.DoesNotContain("COM3\t", File.ReadAllText(DosTable));
    }
}
