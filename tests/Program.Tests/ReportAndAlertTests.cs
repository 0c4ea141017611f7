/*
 * Covers PDF report building and QualityMonitorService's alerting. The report test reads the
 * generated bytes back with PDFsharp. It then expects ReportScheduler.SendReport to throw when the
 * report cannot be built. The monitor tests share a settings helper and CSV files written to fresh
 * temp folders. They check which rows alert, which chat a time of day picks, and how snoozing
 * suppresses repeats.
 */
using EltaTo;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;

namespace Program.Tests;

public class ReportAndAlertTests
{
    // PDFsharp finds no fonts by itself off Windows: hand it DejaVu Sans (Debian: fonts-dejavu-core).
    sealed class DejaVuFonts : IFontResolver
    {
        /// <summary>
        /// Every family resolves to DejaVu Sans, bold or regular; italic is ignored.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "DejaVuSans-Bold" : "DejaVuSans");
        /// <summary>
        /// Takes the first match anywhere under /usr/share/fonts; if the font is not installed,
        /// indexing the empty result throws.
        /// </summary>
        public byte[] GetFont(string faceName) => File.ReadAllBytes(Directory.GetFiles("/usr/share/fonts", faceName + ".ttf", SearchOption.AllDirectories)[0]);
    }

    /// <summary>
    /// The static constructor runs once before this class is used; ??= keeps any resolver already
    /// set, since PDFsharp's resolver is global to the process.
    /// </summary>
    static ReportAndAlertTests() => GlobalFontSettings.FontResolver ??= new DejaVuFonts();

    [Fact]
    public void Report_pdf_opens_and_long_tables_run_onto_further_pages()
    {
        var stats = new DatabaseManager.ElvalorReportStats
        {
            TotalSpools = 120, TotalYield = 2450.5, TotalLabelsPrinted = 118, BareWireAlarms = 2, LocalBareWireFaults = 1,
            PrinterErrors = { Tuple.Create("08:15", "SP-0001") },
            Spools = Enumerable.Range(0, 60).Select(i => new DatabaseManager.SpoolRecord { Timestamp = new DateTime(2025, 3, 1, 8, 0, 0).AddMinutes(i), SpoolId = $"SP-{i:0000}", IsBareWire = true }).ToList(),
        };

        // The report covers sixty spools one minute apart, all marked bare wire, over a 24-hour
        // window.
        byte[] pdf = new ReportGenerator().GeneratePdfReport("Daily Production Report (24 Hours)", stats, new DateTime(2025, 3, 1, 8, 0, 0), new DateTime(2025, 3, 2, 8, 0, 0), "Line 3");

        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        Assert.Equal("Daily Production Report (24 Hours)", doc.Info.Title);
        // Sixty table rows are expected not to fit on one page, so at least two pages shows the
        // table breaking onto further pages.
        Assert.True(doc.PageCount >= 2, $"60 bare-wire rows on {doc.PageCount} page(s)");

        // A report that cannot be built (the Elvalor name is no SQL name) fails to its caller, which then records no slot as sent.
        var scheduler = new ReportScheduler(new DatabaseManager("Server=127.0.0.1,1;Database=ELVAZO_Print;TrustServerCertificate=True;"));
        var config = new Dictionary<string, string> { ["ElvalorDbName"] = "Elvalor-2025", ["SmtpHost"] = "127.0.0.1", ["ReportEmails"] = "qa@example.com" };
        Assert.ThrowsAny<Exception>(() => scheduler.SendReport(config, "Daily Production Report (24 Hours)", DateTime.Today.AddDays(-1), DateTime.Today));
    }

    /// <summary>
    /// Builds a monitor with no database dependency, the machine name "Station 7", and a day window
    /// from 08:00 to 20:00 sending to "day", otherwise "night".
    /// </summary>
    static QualityMonitorService Monitor(params QualityAlertRule[] rules)
    {
        var monitor = new QualityMonitorService(null!);
        monitor.LoadSettings(new Dictionary<string, string>
        {
            ["TelegramMachineName"] = "Station 7", ["TelegramDayChatId"] = "day", ["TelegramNightChatId"] = "night",
            ["TelegramDayStart"] = "08:00", ["TelegramDayEnd"] = "20:00",
        }, rules.ToList());
        return monitor;
    }

    static QualityAlertRule Rule(string column, string op, float threshold, bool enabled = true) =>
        new() { ColumnName = column, Operator = op, Threshold = threshold, IsEnabled = enabled };

    static string TempCsv(string text)
    {
        // Each call gets its own temp subfolder, so the file can always be named line3.csv, the
        // name that alerts and snooze checks use.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "line3.csv");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void New_complete_rows_alert_for_each_enabled_rule_that_holds()
    {
        var monitor = Monitor(Rule("PSI", ">", 50), Rule("PSI", ">=", 50), Rule("Width", "<", 1.2f), Rule("Width", "<=", 1.2f), Rule("PSI", ">=", 0, enabled: false));
        // The last line has no line break yet: it is still being written.
        string csv = TempCsv("Spool,PSI,Width\nS1,50,1.2\nS2,49,1.3\nS3,99,");

        var first = monitor.CheckNewRows(csv, DateTime.Now);

        Assert.Equal(2, first.Count);
        Assert.Contains("Station 7", first[0]);
        Assert.Contains("File: line3.csv (line 2)", first[0]);
        Assert.Contains("PSI = 50 (>= 50)", first[0]);
        Assert.Contains("Width = 1.2 (<= 1.2)", first[1]);

        File.AppendAllText(csv, "0.5\n");
        var second = monitor.CheckNewRows(csv, DateTime.Now);

        Assert.Equal(4, second.Count);
        Assert.All(second, a => Assert.Contains("(line 4)", a));
    }

    [Fact]
    public void Alert_goes_to_the_day_chat_inside_the_day_window_and_to_the_night_chat_otherwise()
    {
        var monitor = Monitor();
        // The window's start is inclusive and its end exclusive: 08:00 picks day, 20:00 picks
        // night.
        Assert.Equal("day", monitor.ChooseChatId(new DateTime(2025, 3, 1, 8, 0, 0)));
        Assert.Equal("day", monitor.ChooseChatId(new DateTime(2025, 3, 1, 19, 59, 0)));
        Assert.Equal("night", monitor.ChooseChatId(new DateTime(2025, 3, 1, 20, 0, 0)));
        Assert.Equal("night", monitor.ChooseChatId(new DateTime(2025, 3, 2, 2, 30, 0)));

        // A window that runs past midnight.
        monitor.LoadSettings(new() { ["TelegramDayChatId"] = "day", ["TelegramNightChatId"] = "night", ["TelegramDayStart"] = "20:00", ["TelegramDayEnd"] = "08:00" }, []);
        Assert.Equal("day", monitor.ChooseChatId(new DateTime(2025, 3, 1, 23, 0, 0)));
        Assert.Equal("day", monitor.ChooseChatId(new DateTime(2025, 3, 2, 7, 59, 0)));
        Assert.Equal("night", monitor.ChooseChatId(new DateTime(2025, 3, 2, 12, 0, 0)));
    }

    [Fact]
    public void Same_rule_on_the_same_line_is_not_alerted_again_while_snoozed()
    {
        var rule = Rule("PSI", ">", 50);
        var monitor = Monitor(rule);
        var t0 = new DateTime(2025, 3, 1, 10, 0, 0);
        string csv = TempCsv("Spool,PSI\nS1,70\nS2,10\n");
        Assert.Single(monitor.CheckNewRows(csv, t0));

        // The file written anew and shorter is read from the top: line 2 is still snoozed.
        File.WriteAllText(csv, "Spool,PSI\nS1,70\n");
        Assert.Empty(monitor.CheckNewRows(csv, t0.AddMinutes(5)));

        Assert.True(monitor.TrySnooze("line3.csv", 3, rule, t0.AddMinutes(5)));
        Assert.True(monitor.TrySnooze("line3.csv", 2, rule, t0 + QualityMonitorService.SnoozeDuration));
    }
}
