/*
 * Runs the built ZenbeRel.exe under Mono with the repository's stubs folder first on PATH and a
 * private TMPDIR. Its output must show three extraction steps and a request to run Install.bat
 * from a setup folder with a random hex suffix. No such folder may remain afterwards.
 */
namespace Program.Tests;

public class SetupTests
{
    [Fact]
    public void Setup_extracts_the_payload_runs_Install_bat_and_cleans_up()
    {
        string tmp = MonoRun.TempDir();
        var env = new Dictionary<string, string>
        {
            ["PATH"] = Path.Combine(MonoRun.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["TMPDIR"] = tmp,
        };

        var (exit, output) = MonoRun.Run(MonoRun.Built("ZenbeRel", "ZenbeRel.exe"), [], env);

        Assert.Equal(0, exit);
        Assert.Contains("[1/3] Extracting setup package", output);
        Assert.Contains("[2/3] Package extracted successfully", output);
        Assert.Contains("[3/3] Launching installer", output);
        Assert.Matches(@"asked to run: .*ELVAZO-Print-Setup_[0-9a-f]{8}/Install\.bat", output);
        Assert.Contains(@"xcopy ""%~dp0*"" ""%TARGET%\""", output);
        // TMPDIR points at the test's own folder, so any leftover setup folder would be found
        // here.
        Assert.Empty(Directory.GetDirectories(tmp, "ELVAZO-Print-Setup_*"));
    }
}
