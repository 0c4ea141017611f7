/*
 * Unpacks an installation package embedded in this executable into a new temporary folder, then
 * runs the package's Install.bat through cmd.exe with an elevation request and waits for it to
 * finish. The payload resource is found by its full name, then its short name, then any resource
 * name ending in payload.zip. Main returns 0 once the script process ends, and 1 if the payload or
 * script is missing or an exception is thrown. Error paths wait for a key press before returning
 * so the message stays on screen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace ZenbeRel;

class Program
{
    static int Main(string[] args)
    {
        Console.Title = "ELVAZO-Print Station Setup";
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine();
        Console.WriteLine("  ================================================");
        Console.WriteLine("   ELVAZO-Print Station Setup (Full Installer)");
        Console.WriteLine("   Includes Database Storage Cleanup & Watchdog");
        Console.WriteLine("  ================================================");
        Console.ResetColor();
        Console.WriteLine();

        // Format "N" gives 32 hex digits with no hyphens, and the first 8 are kept. Each run
        // therefore gets its own empty folder.
        string tempDir = Path.Combine(Path.GetTempPath(), "ELVAZO-Print-Setup_" + Guid.NewGuid().ToString("N").Substring(0, 8));

        try
        {
            Console.WriteLine("  [1/3] Extracting setup package...");
            Directory.CreateDirectory(tempDir);

            // Extract embedded ZIP payload
            Assembly assembly = Assembly.GetExecutingAssembly();
            using Stream? resourceStream = assembly.GetManifestResourceStream("ZenbeRel.payload.zip")
                                         ?? assembly.GetManifestResourceStream("payload.zip")
                                         ?? (assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase)) is string res ? assembly.GetManifestResourceStream(res) : null);
                                         
            if (resourceStream == null)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("  ERROR: Embedded installation payload not found!");
                Console.ResetColor();
                Console.ReadKey();
                return 1;
            }

            // Extraction into the freshly created folder cannot hit existing files. Any extraction
            // failure is thrown to the outer catch.
            using (ZipArchive archive = new ZipArchive(resourceStream))
            {
                archive.ExtractToDirectory(tempDir);
            }

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("  [2/3] Package extracted successfully.");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("  [3/3] Launching installer (Administrator privileges required)...");

            string batPath = Path.Combine(tempDir, "Install.bat");
            if (!File.Exists(batPath))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("  ERROR: Install.bat not found in extracted package!");
                Console.ResetColor();
                Console.ReadKey();
                return 1;
            }

            // The runas verb needs UseShellExecute to show the elevation prompt. If the user
            // declines, Process.Start throws, and the outer catch returns 1. The quotes keep a
            // temp path that contains spaces intact, and /c makes cmd exit when the script ends.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{batPath}\"",
                Verb = "runas", // Request admin
                UseShellExecute = true,
                WorkingDirectory = tempDir
            };

            Process? proc = Process.Start(psi);
            if (proc != null)
            {
                // The script's exit code is not read, so a return of 0 means only that the script
                // process ended.
                proc.WaitForExit();
            }

            // Clean up
            try { Directory.Delete(tempDir, true); } catch { }
            return 0;
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("  Setup Error: " + ex.Message);
            Console.ResetColor();
            Console.WriteLine("  Press any key to exit...");
            Console.ReadKey();
            // Cleanup errors are ignored so that the original error message and exit code are
            // kept.
            try { Directory.Delete(tempDir, true); } catch { }
            return 1;
        }
    }
}
