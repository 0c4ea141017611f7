/*
 * Removes stale COM port name assignments for a list of port names, while sparing ports found
 * under the USB and FTDIBUS device enumeration keys. Main first fills the shared _physicalPorts
 * set from the registry. For each target it then drops DOS device links whose target text names
 * one of two virtual drivers, clears the port's bit in the COM Name Arbiter ComDB bitmap, and
 * deletes matching values from HARDWARE\DEVICEMAP\SERIALCOMM. Every later step reads
 * _physicalPorts, so DetectPhysicalPorts has to run first. Errors in the three registry steps are
 * printed as warnings and do not stop the run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

public class CleanGhostPort
{
    // Win32 APIs
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, uint ucchMax);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool DefineDosDevice(uint dwFlags, string lpDeviceName, string lpTargetPath);

    /// <summary>
    /// Flag bits for DefineDosDevice; UnlinkPort ORs the remove and exact-match flags together.
    /// </summary>
    public const uint DDD_RAW_TARGET_PATH = 0x00000001;
    public const uint DDD_REMOVE_DEFINITION = 0x00000002;
    public const uint DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;

    // Walk a registry branch (USB / FTDIBUS) and collect all COM PortName values
    private static void ScanForPorts(RegistryKey rootKey)
    {
        string[] deviceClasses = rootKey.GetSubKeyNames();
        foreach (string cls in deviceClasses)
        {
            // Each subkey of the root is one hardware ID, and each of its subkeys is one device
            // instance.
            using (RegistryKey classKey = rootKey.OpenSubKey(cls))
            {
                if (classKey == null) continue;
                string[] instances = classKey.GetSubKeyNames();
                foreach (string inst in instances)
                {
                    // A null key, meaning an instance without Device Parameters, is simply
                    // skipped.
                    using (RegistryKey paramKey = classKey.OpenSubKey(inst + "\\Device Parameters"))
                    {
                        if (paramKey != null)
                        {
                            object val = paramKey.GetValue("PortName");
                            if (val is string portName && !string.IsNullOrEmpty(portName))
                            {
                                if (portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Stored trimmed and upper-cased, the same form targets take,
                                    // so a later lookup of "com3 " and "COM3" hits the same entry.
                                    _physicalPorts.Add(portName.Trim().ToUpperInvariant());
                                    Console.WriteLine("[CleanGhostPort] Detected physical hardware port: " + portName);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public static void DetectPhysicalPorts()
    {
        try
        {
            // Only these two enumeration branches are read, so a port exposed through any other
            // bus is not protected. A missing branch opens as null and is skipped.
            using (RegistryKey usbKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
            {
                if (usbKey != null) ScanForPorts(usbKey);
            }
            using (RegistryKey ftdiKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\FTDIBUS"))
            {
                if (ftdiKey != null) ScanForPorts(ftdiKey);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("[CleanGhostPort] Warning detecting physical ports: " + e.Message);
        }
    }

    public static void UnlinkPort(string port)
    {
        string portName = port.Trim().ToUpperInvariant();
        // A protected port is left alone before any DOS device query, so its link is never
        // touched.
        if (_physicalPorts.Contains(portName))
        {
            Console.WriteLine("[CleanGhostPort] Skipping physical port " + portName + " (protected)");
            return;
        }

        StringBuilder target = new StringBuilder(1024);
        // QueryDosDevice returns the number of characters written, and zero when the name has no
        // mapping or the call fails, which leaves the port as it is.
        uint qResult = QueryDosDevice(portName, target, 1024);

        if (qResult != 0)
        {
            string targetPath = target.ToString();
            // If it's bound to a virtual/ghost device (com0com or VCP0), unlink it
            if (targetPath.IndexOf("com0com", StringComparison.OrdinalIgnoreCase) >= 0 ||
                targetPath.IndexOf("VCP0", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Console.WriteLine("[CleanGhostPort] Unlinking " + portName + " -> " + targetPath);
                uint flags = DDD_REMOVE_DEFINITION | DDD_EXACT_MATCH_ON_REMOVE;
                // Removes only the definitions whose target equals targetPath, twice for a ghost
                // stacked twice; a mapping underneath with another target stays.
                DefineDosDevice(flags, portName, targetPath);
                DefineDosDevice(flags, portName, targetPath);
            }
        }
    }

    public static void ClearComDbBits(IEnumerable<string> ports)
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\COM Name Arbiter", true))
            {
                if (key != null)
                {
                    byte[] bitmap = key.GetValue("ComDB") as byte[];
                    // A missing or empty ComDB value skips the whole step, including the
                    // write-back.
                    if (bitmap != null && bitmap.Length > 0)
                    {
                        foreach (var port in ports)
                        {
                            string portName = port.Trim().ToUpperInvariant();
                            if (_physicalPorts.Contains(portName)) continue;
                            
                            // The number after "COM" maps to a bit. For COM23: bitIndex 22,
                            // byteIndex 2, bitOffset 6, so bit 0x40 of byte 2 is cleared. Names
                            // such as "COM0" or "COMX" fail the checks and are passed over.
                            if (portName.StartsWith("COM") && int.TryParse(portName.Substring(3), out int portNum) && portNum > 0)
                            {
                                int bitIndex = portNum - 1;
                                int byteIndex = bitIndex / 8;
                                int bitOffset = bitIndex % 8;
                                
                                // A port number past the bitmap's end has no bit to clear and is
                                // ignored rather than growing the array.
                                if (byteIndex < bitmap.Length)
                                {
                                    bitmap[byteIndex] &= (byte)~(1 << bitOffset);
                                    Console.WriteLine("[CleanGhostPort] Cleared " + portName + " in ComDB (byte " + byteIndex + ", bit " + bitOffset + ")");
                                }
                            }
                        }
                        // The bitmap is written back once after the loop, even when no bit
                        // changed.
                        key.SetValue("ComDB", bitmap, RegistryValueKind.Binary);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("[CleanGhostPort] ComDB warning: " + e.Message);
        }
    }

    public static void ClearGhostSerialComm(IEnumerable<string> ports)
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", true))
            {
                if (key != null)
                {
                    // These two device values are deleted whatever the target list holds, unless
                    // they name a protected physical port.
                    foreach (string usbSer in new[] { @"\Device\USBSER000", @"\Device\USBSER001" })
                    {
                        // A missing value reads as null, which becomes an empty string and is then
                        // deleted with throwOnMissingValue false, so nothing is thrown.
                        if (!_physicalPorts.Contains(((key.GetValue(usbSer) as string) ?? "").Trim())) key.DeleteValue(usbSer, false);
                    }

                    // Matching is case-insensitive, and each value's data is trimmed before
                    // lookup, so "com7" in SERIALCOMM matches target "COM7".
                    HashSet<string> targetPorts = new HashSet<string>(ports, StringComparer.OrdinalIgnoreCase);
                    // GetValueNames returns a snapshot array, so deleting values inside the loop
                    // does not disturb the iteration.
                    string[] valueNames = key.GetValueNames();
                    foreach (string name in valueNames)
                    {
                        object val = key.GetValue(name);
                        if (val is string strVal && !string.IsNullOrEmpty(strVal) && targetPorts.Contains(strVal.Trim()))
                        {
                            if (!_physicalPorts.Contains(strVal.Trim()))
                            {
                                key.DeleteValue(name, false);
                                Console.WriteLine("[CleanGhostPort] Removed ghost value " + name + " = " + strVal + " from SERIALCOMM");
                            }
                        }
                    }
                    
                    // Restoring runs in its own try with an empty catch, so a failure here keeps
                    // the deletions above and prints no warning.
                    try
                    {
                        // Every instance under this one hardware ID is checked for a PortName
                        // value.
                        using (RegistryKey physicalUsbKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1A86&PID_7523"))
                        {
                            if (physicalUsbKey != null)
                            {
                                string[] instances = physicalUsbKey.GetSubKeyNames();
                                foreach (string inst in instances)
                                {
                                    using (RegistryKey paramKey = physicalUsbKey.OpenSubKey(inst + "\\Device Parameters"))
                                    {
                                        if (paramKey != null)
                                        {
                                            string realPort = paramKey.GetValue("PortName") as string;
                                            if (!string.IsNullOrEmpty(realPort))
                                            {
                                                // All instances write to the same value name, so
                                                // when several have a PortName, the last one
                                                // enumerated is the one left in SERIALCOMM.
                                                key.SetValue(@"\Device\WCHUSB0", realPort, RegistryValueKind.String);
                                                Console.WriteLine("[CleanGhostPort] Restored physical port " + realPort + " into SERIALCOMM.");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("[CleanGhostPort] SERIALCOMM warning: " + e.Message);
        }
    }

    public static int Main(string[] args)
    {
        Console.WriteLine("[CleanGhostPort] Starting Ghost & ComDB cleanup...");

        DetectPhysicalPorts();

        List<string> targets = new List<string>();
        // Arguments are trimmed, upper-cased and blanks are dropped. If every argument is blank,
        // the list stays empty: ComDB is rewritten unchanged, but the two fixed USBSER values are
        // still deleted.
        if (args.Length > 0)
        {
            foreach (string a in args)
            {
                string trimmed = a.Trim().ToUpperInvariant();
                if (!string.IsNullOrEmpty(trimmed)) targets.Add(trimmed);
            }
        }
        else
        {
            // With no arguments at all, this fixed list of names is used.
            targets.AddRange(new string[] { "COM3", "COM7", "COM23", "COM27", "COM26" });
        }

        // Links are removed for every target first; the ComDB and SERIALCOMM passes then each
        // handle the whole list in one open of their key.
        foreach (var p in targets)
        {
            UnlinkPort(p);
        }

        ClearComDbBits(targets);
        ClearGhostSerialComm(targets);

        Console.WriteLine("[CleanGhostPort] Cleanup completed successfully.");
        // Zero is returned in every case, including after printed warnings.
        return 0;
    }

    /// <summary>
    /// Filled by ScanForPorts and read by every cleanup step; its case-insensitive comparer makes
    /// lookups independent of letter case.
    /// </summary>
    private static readonly HashSet<string> _physicalPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
