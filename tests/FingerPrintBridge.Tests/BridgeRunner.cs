using System.Diagnostics;
using System.Text.Json;

namespace FingerPrintBridge.Tests;

/// <summary>
/// Starts the built bridge under Mono the way its callers do: one command a run, the stand-ins on
/// LD_LIBRARY_PATH, the readers and the finger image in the stand-in's settings.
/// </summary>
static class BridgeRunner
{
    static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "Makefile"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static (int ExitCode, string Stdout) Run(string? readers, string? finger, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Root, "src", "bin", "Release", "net48", "FingerPrintBridge.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        start.Environment["DPFPDD_READERS"] = readers;
        start.Environment["DPFPDD_FINGER"] = finger;
        using var process = Process.Start(start)!;
        var stderr = process.StandardError.ReadToEndAsync();
        string stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        stderr.Wait();
        return (process.ExitCode, stdout);
    }

    /// <summary>Runs a command whose whole stdout is one JSON object.</summary>
    public static (int ExitCode, JsonElement Json) RunJson(string? readers, string? finger, params string[] args)
    {
        var (exitCode, stdout) = Run(readers, finger, args);
        return (exitCode, JsonDocument.Parse(stdout).RootElement.Clone());
    }
}
