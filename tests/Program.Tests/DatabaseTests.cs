/*
 * Exercises the database-side helpers without a working SQL Server: the CSV date rewrite over a
 * temp folder, the cleanup history log, and two cleanup runs whose servers cannot be reached. The
 * cleanup tests point the main connection at loopback port 1, so it fails at once. Because the log
 * file is shared, each test finds its own entry by a fresh GUID marker passed as the trigger
 * source.
 */
using System.Globalization;
using EltaTo;

namespace Program.Tests;

// The tests that use the shared logs/Cleanup_History.log are in this one class, so they run one
// after the other; each one sets up the state it needs.
public class DatabaseTests
{
    [Fact]
    public async Task CsvDateConverter_rewrites_start_and_stop_dates_and_leaves_other_and_large_files()
    {
        string dir = Directory.CreateTempSubdirectory("csvdate").FullName;
        try
        {
            // The file sits in a subfolder, so the scan must recurse to count it.
            string dated = Path.Combine(dir, "sub", "dated.csv");
            Directory.CreateDirectory(Path.GetDirectoryName(dated)!);
            File.WriteAllText(dated, "Start Date = 2024-12-25\nStop Date = 2024-12-26\nSPOOL,LINE\n");
            string other = Path.Combine(dir, "other.csv");
            File.WriteAllText(other, "Date,2024-12-25\n");
            string large = Path.Combine(dir, "large.csv");
            string largeText = "Start Date = 2024-12-25\n" + new string('x', 1024 * 1024);
            File.WriteAllText(large, largeText);
            // A UTF-8 BOM, UTF-8 text and a Windows-1252 byte come back as they were.
            string encoded = Path.Combine(dir, "encoded.csv");
            // The trailing lone 0xE9 byte is not valid UTF-8, so the bytes must come back exactly,
            // apart from the date, rather than through a decode and re-encode.
            byte[] Bytes(string date) => [0xEF, 0xBB, 0xBF, .. "Start Date = "u8, .. System.Text.Encoding.ASCII.GetBytes(date), .. "\nM\u00fcller \u00e9"u8, 0xE9];
            File.WriteAllBytes(encoded, Bytes("2024-12-25"));

            // Two files are expected to change: dated.csv and encoded.csv. other.csv has no Start
            // or Stop Date line. large.csv is over one MiB and must be skipped even though it has
            // one.
            int converted = await CsvDateConverter.ScanExistingFilesAsync(dir);

            Assert.Equal(2, converted);
            Assert.Equal(Bytes("25/12/2024"), File.ReadAllBytes(encoded));
            Assert.Equal("Start Date = 25/12/2024\nStop Date = 26/12/2024\nSPOOL,LINE\n", File.ReadAllText(dated));
            Assert.Equal("Date,2024-12-25\n", File.ReadAllText(other));
            Assert.Equal(largeText, File.ReadAllText(large));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Cleanup_log_reports_no_history_then_returns_an_appended_report_in_its_tail()
    {
        // Deleting the log first makes the "no history" answer the expected one, whatever earlier
        // tests wrote.
        File.Delete(DatabaseStorageHelper.LogFilePath);
        Assert.StartsWith("No cleanup history recorded yet.", DatabaseStorageHelper.ReadRecentLogEntries(150));

        string marker = "Log-" + Guid.NewGuid().ToString("N");
        DatabaseStorageHelper.AppendCleanupLog(new CleanupExecutionReport { Success = true, Message = marker });

        // The GUID marker ties the SUCCESS line to this append, since the log may already hold
        // other reports.
        Assert.Contains($"[RESULT] Status: SUCCESS - {marker}", DatabaseStorageHelper.ReadRecentLogEntries(150));
    }

    [Fact]
    public void Cleanup_refuses_a_retention_below_one_day_and_logs_the_refusal()
    {
        // Nothing listens on port 1 of the loopback; the refusal must come before any connection.
        var db = new DatabaseManager("Server=127.0.0.1,1;Database=ELVAZO_Print;Trusted_Connection=True;TrustServerCertificate=True;");
        string marker = "Guard-" + Guid.NewGuid().ToString("N");

        // A retention of 0 must be refused before any connection is attempted, yet the refusal is
        // still written to the log under this trigger.
        CleanupExecutionReport report = db.ExecuteDetailedCleanup(0, elvazoRetentionDays: 90, elvalorDbName: "elvalor", elvalorUser: null, elvalorPass: null, triggerSource: marker);

        Assert.False(report.Success);
        Assert.Contains("at least 1 day", report.Message);
        Assert.Contains($"Trigger: {marker}", DatabaseStorageHelper.ReadRecentLogEntries(150));
    }

    [Fact]
    public void Cleanup_reads_a_blank_Elvalor_database_name_as_elvalor()
    {
        // Nothing listens on port 1 of the loopback, so the Elvalor server falls back to localhost,
        // where a listener that hangs up at once stands in for a SQL Server that is not there.
        var db = new DatabaseManager("Server=127.0.0.1,1;Database=ELVAZO_Print;Connect Timeout=1;TrustServerCertificate=True;");
        // Port 1433 is SQL Server's default port. Closing each accepted client at once makes the
        // Elvalor connection fail quickly instead of waiting for a timeout.
        var sql = new System.Net.Sockets.TcpListener(System.Net.IPAddress.IPv6Any, 1433);
        sql.Server.DualMode = true;
        sql.Start();
        _ = Task.Run(async () => { while (true) (await sql.AcceptTcpClientAsync()).Close(); });
        string marker = "Blank-" + Guid.NewGuid().ToString("N");
        try
        {
            CleanupExecutionReport report = db.ExecuteDetailedCleanup(30, elvazoRetentionDays: 90, elvalorDbName: " ", elvalorUser: null, elvalorPass: null, triggerSource: marker);

            Assert.Equal("elvalor", report.BeforeElvalor.DatabaseName);
            Assert.DoesNotContain("invalid DB name", string.Join("\n", report.LogSteps));
            string log = DatabaseStorageHelper.ReadRecentLogEntries(150);
            // The log is searched only from this run's trigger line onward, so an earlier run's
            // "Elvalor DB (elvalor)" line cannot satisfy the check.
            Assert.Contains("Elvalor DB (elvalor)", log[log.IndexOf($"Trigger: {marker}")..]);
        }
        finally
        {
            sql.Stop();
        }
    }

    [Fact]
    public void Cleanup_block_has_a_drive_change_line_only_when_the_free_space_changed()
    {
        // The invariant culture makes the expected text use a period, as in "+2.50". This setting
        // stays on the test thread afterwards.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string Block(double freeBefore, double freeAfter) => new CleanupExecutionReport
        {
            BeforeElvalor = new DatabaseStorageInfo { DriveFreeGB = freeBefore },
            AfterElvalor = new DatabaseStorageInfo { DriveFreeGB = freeAfter }
        }.GetFormattedLogBlock();

        Assert.DoesNotContain("[DRIVE CHANGE]", Block(10, 10));
        // The change is after minus before, signed and given to two decimals: 12.5 - 10 gives
        // "+2.50" and 9 - 10 gives "-1.00".
        Assert.Contains("[DRIVE CHANGE] Drive Free Space Change: +2.50 GB", Block(10, 12.5));
        Assert.Contains("[DRIVE CHANGE] Drive Free Space Change: -1.00 GB", Block(10, 9));
    }
}
