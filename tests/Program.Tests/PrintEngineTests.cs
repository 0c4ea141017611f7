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
        string[] row = "L03, SP-0042,12.5,0".Split(',');
        var lineRow = new Dictionary<string, string> { ["Coil"] = "C-7", ["Batch"] = "B9" };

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

        var names = PrintingRuleEngine.MatchingRules(rules, row).Select(r => r.RuleName);

        Assert.Equal(new[] { "at least 9", "under 10" }, names);
    }

    [Fact]
    public void A_row_with_a_nonzero_BareALM_is_bare_wire()
    {
        Assert.True(PrintingRuleEngine.IsBareWire("L03,SP-1,12.5,1".Split(','), Mappings));
        Assert.False(PrintingRuleEngine.IsBareWire("L03,SP-2,12.5,0.0".Split(','), Mappings));
        Assert.False(PrintingRuleEngine.IsBareWire("L03,SP-3,12.5,1".Split(','), Mappings.Take(3)));
    }
}
