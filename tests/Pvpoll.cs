using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PvPoll.Tests;

/// <summary>
/// Runs the built program the way its users do, as "dotnet PvPoll.dll ARGS", in a folder of the
/// test's own, and starts the stand-ins in stubs/.
/// </summary>
public sealed class Pvpoll : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    public readonly string Dir = Directory.CreateTempSubdirectory("pvpoll").FullName;
    public readonly Dictionary<string, string> Environment = new();
    private readonly List<Process> _started = new();

    public Process Start(params string[] args)
        => Begin("dotnet", [Path.Combine(AppContext.BaseDirectory, "PvPoll.dll"), .. args]);

    /// <summary>
    /// Runs PVPOLL to its end; the output comes back without Spectre's colour codes.
    /// </summary>
    public (int Code, string Output) Run(params string[] args)
    {
        var process = Start(args);
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), "PVPOLL did not end");
        return (process.ExitCode, Regex.Replace(output, "\x1b\\[[0-9;]*m", ""));
    }

    /// <summary>
    /// Starts stubs/SCRIPT with python3 and waits for the line it prints once it serves.
    /// </summary>
    public string Stub(string script, params string[] args)
    {
        var process = Begin("python3", [Path.Combine(Root, "stubs", script), .. args]);
        return process.StandardOutput.ReadLine() ?? throw new Exception(process.StandardError.ReadToEnd());
    }

    private Process Begin(string program, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(program, args)
        {
            WorkingDirectory = Dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (name, value) in Environment)
            info.Environment[name] = value;
        var process = Process.Start(info)!;
        _started.Add(process);
        return process;
    }

    public void Dispose()
    {
        foreach (var process in _started)
            process.Kill(true);
        Directory.Delete(Dir, true);
    }

    private static string FindRoot(string dir)
        => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);
}
