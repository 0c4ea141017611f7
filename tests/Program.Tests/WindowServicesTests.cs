/*
 * Tests three station services without a database. ElvalorService's row drop and date fix run on a
 * temp CSV, and StationConfigRepository converts raw config values to typed settings and writes
 * back only changed keys. DbCleanupLogService must add exactly one JSON line per entry.
 */
using System.Text.Json;
using EltaTo;

namespace Program.Tests;

public class WindowServicesTests
{
    [Fact]
    public void AutoFixDropsUnreadableRowsAndFixesDates()
    {
        string path = Path.Combine(Path.GetTempPath(), $"watch-{Guid.NewGuid():N}.csv");
        File.WriteAllLines(path, new[]
        {
            "WO1,MODEL,1,2,3,Start Date = 2024-12-10",
            "WO2,MODEL,1,2,3",
            "",
            "LABEL,SSCC,WO3,1,2,3",
            "corrupted"
        });
        // A row in a Windows code page comes back byte for byte.
        File.AppendAllText(path, "WO4,MOD\u00c9LE,1,2,3,4\n", System.Text.Encoding.Latin1);
        try
        {
            var service = new ElvalorService(null!);

            // The two dropped rows are "WO2,MODEL,1,2,3" and "corrupted"; the empty line, the
            // LABEL row and the Latin-1 WO4 row stay.
            Assert.Equal(2, service.ExecuteAutoDropTypeCorrupted(path));
            // The one fix rewrites "2024-12-10" as "10/12/2024".
            Assert.Equal(1, service.ExecuteCsvFix(path));
            // Reading back as Latin-1 checks that the É byte in the WO4 row was written back
            // unchanged.
            Assert.Equal(new[] { "WO1,MODEL,1,2,3,Start Date = 10/12/2024", "", "LABEL,SSCC,WO3,1,2,3", "WO4,MOD\u00c9LE,1,2,3,4" }, File.ReadAllLines(path, System.Text.Encoding.Latin1));
            // Nothing left to drop or fix.
            Assert.Equal(0, service.ExecuteAutoDropTypeCorrupted(path));
            Assert.Equal(0, service.ExecuteCsvFix(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void TypedConfigReadsAndWritesBackTheGlobalConfigKeys()
    {
        var config = StationConfigRepository.FromValues(new Dictionary<string, string>
        {
            ["ReportSchedule"] = "Weekly",
            ["LastReportSent"] = "2024-12-10_NightShift",
            ["SmartKattSyncEnabled"] = "1",
            ["CsvWatchPath"] = "D:\\Datafiles"
        });

        Assert.Equal("Weekly", config.ReportSchedule);
        // The date comes from the part of LastReportSent before the underscore.
        Assert.Equal(new DateTime(2024, 12, 10), config.LastReportDate);
        // No schedule time keys were given, so 8:10 comes from the repository's defaults.
        Assert.Equal((8, 10), (config.ReportScheduleHour, config.ReportScheduleMinute));
        Assert.True(config.EnableSmartKattMachineSync);
        Assert.Equal("D:\\Datafiles", config.CsvWatchFolder);
        // A missing LastCsvFixDate key reads as DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, config.LastCsvFixDate);
        // An unchanged date keeps ReportScheduler's marker as it was.
        Assert.Equal("2024-12-10_NightShift", StationConfigRepository.ToValues(config)["LastReportSent"]);

        config.LastReportDate = new DateTime(2024, 12, 17);
        config.LastCsvFixDate = new DateTime(2024, 12, 17);

        // Only what changed is written back; absent keys are not filled with defaults.
        var changed = StationConfigRepository.ChangedValues(config);
        // The new marker is the date, an underscore and the ReportSchedule value, so "NightShift"
        // becomes "Weekly".
        Assert.Equal(new Dictionary<string, string>
        {
            ["LastReportSent"] = "2024-12-17_Weekly",
            ["LastCsvFixDate"] = "2024-12-17"
        }, changed);

        // A round trip through raw values keeps both new dates.
        var reread = StationConfigRepository.FromValues(StationConfigRepository.ToValues(config));
        Assert.Equal(new DateTime(2024, 12, 17), reread.LastReportDate);
        Assert.Equal(new DateTime(2024, 12, 17), reread.LastCsvFixDate);
    }

    [Fact]
    public void CleanupLogAppendsOneEntryPerRun()
    {
        var log = new DbCleanupLogService();
        // The log file can hold lines from earlier runs, so the count is compared with what was
        // there before.
        int before = File.Exists(log.LogFilePath) ? File.ReadAllLines(log.LogFilePath).Length : 0;

        log.Write(new DbCleanupLogEntry
        {
            Trigger = "Auto",
            RetentionDays = 30,
            ProcessingJobsDeleted = 120,
            FailedRows = 3,
            FailedFormats = new Dictionary<string, int> { ["Parse Failed (42 chars)"] = 3 },
            Durations = new List<DbCleanupStepDuration> { new() { Step = "ElvalorCleanup", Milliseconds = 250 } }
        });

        var lines = File.ReadAllLines(log.LogFilePath);
        Assert.Equal(before + 1, lines.Length);
        // The last line must be a whole JSON entry that deserializes back to the same values.
        var entry = JsonSerializer.Deserialize<DbCleanupLogEntry>(lines[^1])!;
        Assert.Equal(("Auto", 30, 120, 3), (entry.Trigger, entry.RetentionDays, entry.ProcessingJobsDeleted, entry.FailedRows));
        Assert.Equal(3, entry.FailedFormats["Parse Failed (42 chars)"]);
        Assert.Equal(("ElvalorCleanup", 250), (entry.Durations[0].Step, entry.Durations[0].Milliseconds));
    }
}
