/*
 * Helps tests run the built net48 programs under Mono. Root comes from walking up to the folder
 * holding Program.sln, and Built joins it with a project folder and this test assembly's build
 * configuration. Run starts mono with all three streams redirected and returns the exit code with
 * stdout followed by stderr. TempDir makes a fresh folder under the system temp path.
 */
using System.Diagnostics;

namespace Program.Tests;

/// <summary>Finds the repository and runs the built net48 programs under Mono.</summary>
static class MonoRun
{
    public static string Root { get; } = FindRoot();

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>The build configuration this test assembly was built in (bin/CONFIG/TFM/).</summary>
    static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public static string Built(string part, string exe) => Path.Combine(Root, part, "bin", Configuration, exe);

    public static (int Exit, string Output) Run(string exe, IEnumerable<string> args, IDictionary<string, string> env)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        using var process = Process.Start(psi)!;
        // Closing stdin at once means a program that reads input gets end of input instead of
        // waiting until the timeout.
        process.StandardInput.Close();
        // Stderr is drained in the background while stdout is read to its end, so neither pipe can
        // fill up and block the child.
        var err = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), "the program did not end");
        return (process.ExitCode, output + err.Result);
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
