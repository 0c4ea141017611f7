/*
 * Tests PrintingRuleEngine's static helpers for label text, rule matching and bare-wire detection
 * on one fixed column mapping. It then drives the engine's file-watch handling by reflection over
 * a temporary CSV. ElvalorService's row drop and date fix are run on that file in between, to
 * check that rows already handled are not handled again after the file is rewritten.
 */
using System.Reflection;
using EltaTo;

namespace Program.Tests;

public class PrintEngineTests
{
    // A machine row: line, spool, weight, BareALM.
    static readonly List<CsvMapping> Mappings = new()
    {
        new CsvMapping { ColumnIndex = 0, ColumnName = "Line", IsLineIdentifier = true },
        new CsvMapping { ColumnIndex = 1, ColumnName = "SpoolId", IsSpoolIdentifier = true },
        new CsvMapping { ColumnIndex = 2, ColumnName = "Weight" },
        new CsvMapping { ColumnIndex = 3, ColumnName = "BareALM" },
        new CsvMapping { ColumnIndex = 9, ColumnName = "Operator" },
    };

    [Fact]
    public void Label_is_the_template_filled_from_the_row_and_the_line_row()
    {
        // The row has four fields, so the Operator mapping at column 9 has no value and its
        // placeholder becomes empty; the expected output also shows the leading space of "
        // SP-0042" trimmed.
        string[] row = "L03, SP-0042,12.5,0".Split(',');
        var lineRow = new Dictionary<string, string> { ["Coil"] = "C-7", ["Batch"] = "B9" };

        // Placeholders match regardless of case: #spoolid# and #LINE# find mapped column names,
        // and #coil# finds the line row's "Coil" key.
        string label = PrintingRuleEngine.ComposeLabel(
            "^XA^FD#spoolid#^FS^FD#LINE# #Weight# kg^FS^FD#coil#/#Batch#^FS^FD[#Operator#]^FS^XZ", row, Mappings, lineRow);

        Assert.Equal("^XA^FDSP-0042^FS^FDL03 12.5 kg^FS^FDC-7/B9^FS^FD[]^FS^XZ", label);
    }

    [Fact]
    public void Enabled_rules_that_hold_come_back_by_sort_order()
    {
        string[] row = "L03,SP-0042,9,0,OK".Split(',');
        var rules = new List<PrintingRule>
        {
            new() { RuleName = "under 10", SortOrder = 3, ColumnIdentifier = "2", Operator = "<", ThresholdValue = "10" },
            new() { RuleName = "at least 9", SortOrder = 1, ColumnIdentifier = "2", Operator = ">=", ThresholdValue = "9" },
            // As text "9" > "10"; as numbers it does not hold.
            new() { RuleName = "over 10", SortOrder = 2, ColumnIdentifier = "2", Operator = ">", ThresholdValue = "10" },
            new() { RuleName = "at most 8.5", SortOrder = 4, ColumnIdentifier = "2", Operator = "<=", ThresholdValue = "8.5" },
            new() { RuleName = "disabled", SortOrder = 5, ColumnIdentifier = "2", Operator = ">=", ThresholdValue = "1", IsEnabled = false },
            new() { RuleName = "past the row", SortOrder = 6, ColumnIdentifier = "18", Operator = ">=", ThresholdValue = "1" },
        };

        // Column 2 holds 9: ">= 9" holds (order 1), "> 10" fails numerically (order 2), "< 10"
        // holds (order 3) and "<= 8.5" fails. The disabled rule is skipped, and column 18 lies
        // past the five fields and is skipped without error. The result is ordered by SortOrder.
        var names = PrintingRuleEngine.MatchingRules(rules, row).Select(r => r.RuleName);

        Assert.Equal(new[] { "at least 9", "under 10" }, names);
    }

    [Fact]
    public void A_row_with_a_nonzero_BareALM_is_bare_wire()
    {
        // BareALM is mapped at column 3; "1" counts as bare wire.
        Assert.True(PrintingRuleEngine.IsBareWire("L03,SP-1,12.5,1".Split(','), Mappings));
        // "0.0" reads as zero and counts as not bare wire.
        Assert.False(PrintingRuleEngine.IsBareWire("L03,SP-2,12.5,0.0".Split(','), Mappings));
        // The first three mappings have no BareALM column, so even a "1" in field 3 is not bare
        // wire.
        Assert.False(PrintingRuleEngine.IsBareWire("L03,SP-3,12.5,1".Split(','), Mappings.Take(3)));
    }

    [Fact]
    public void Watch_file_rows_are_handled_once_through_the_0800_drop_and_date_fix()
    {
        string dir = Directory.CreateTempSubdirectory("watch").FullName;
        try
        {
            string path = Path.Combine(dir, "watch.csv");
            const string Tail = ",20,0,a,b,c,d,e,OP";
            // Two date header lines and a column header come before the data rows; "L01,broken"
            // has too few fields to form a job.
            File.WriteAllText(path, "Start Date = 2026-12-14\nStop Date = 2026-12-14\nLine,SpoolId,Weight,BareALM,c4,c5,c6,c7,c8,Operator\n"
                + "L01,SP-0101" + Tail + "\nL01,SP-0102" + Tail + "\nL01,broken\n");
            // Only the engine's own settings are set: nothing listens on port 1, so its history
            // rows are not saved and no line row is found.
            var db = new DatabaseManager("Server=127.0.0.1,1;Database=ELVAZO_Print;Connect Timeout=1;TrustServerCertificate=True;");
            var engine = new PrintingRuleEngine(db);
            // The watch path and mappings go straight into private fields, so no settings are
            // loaded from the database.
            foreach (var (name, value) in new (string, object)[] { ("_watchFilePath", path), ("_mappings", Mappings) })
                typeof(PrintingRuleEngine).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(engine, value);
            var handled = new List<string>();
            // Only the spool argument of each completed job is kept, in the order the jobs fire.
            engine.OnPrintJobCompleted += (file, line, coil, spool, status, label) => handled.Add(spool);
            // Calls the private row handler as the file watcher would on a change.
            void WatcherEvent() => typeof(PrintingRuleEngine).GetMethod("ProcessNewRows", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(engine, null);

            WatcherEvent();
            Assert.Equal(new[] { "SP-0101", "SP-0102" }, handled);

            var service = new ElvalorService(db);
            // Both calls rewrite the file under the engine, which has already consumed every row.
            Assert.Equal(1, service.ExecuteAutoDropTypeCorrupted(path));
            Assert.Equal(1, service.ExecuteCsvFix(path));
            Assert.StartsWith("Start Date = 14/12/2026\nStop Date = 14/12/2026\n", File.ReadAllText(path).ReplaceLineEndings("\n"));
            // The file's content and length have changed, yet the two spools already handled must
            // not be reported again.
            WatcherEvent();
            File.AppendAllText(path, "L01,SP-0103" + Tail + "\n");
            // Only the appended row is new, so exactly one more spool follows.
            WatcherEvent();

            Assert.Equal(new[] { "SP-0101", "SP-0102", "SP-0103" }, handled);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
