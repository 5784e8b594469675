/*
 * Shared helpers for the integration tests. They find the solution root and build output, make
 * scratch folders, build sample packages with a Python script, and start child programs whose
 * stdout and stderr are merged into one captured text. Repo.Run starts a program once and waits
 * for it to exit, with a timeout. StandIn keeps a program running until it is disposed. Test
 * parallelization is switched off for the whole assembly, because tests change the process-wide
 * current directory.
 */
using System.Diagnostics;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Calvoro.PT.Tests;

/// <summary>Paths, sample packages and the programs the tests start.</summary>
static class Repo
{
    public static readonly string Out = AppContext.BaseDirectory;
    public static readonly string Root = FindRoot();

    /// <summary>
    /// Walks up from the output folder until it finds a directory holding Calvoro.PT.sln. If no
    /// ancestor has it, dir becomes null and the loop throws a NullReferenceException.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(Out);
        while (!File.Exists(Path.Combine(dir!.FullName, "Calvoro.PT.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static string TempDir()
    {
        // Eight hex characters of a fresh GUID give each call its own folder. Deleting the folder
        // is left to the caller.
        var dir = Path.Combine(Path.GetTempPath(), "pt-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Makes a package with scripts/make_lix.py; returns its path.</summary>
    public static string MakeLix(string dir, string name, params string[] args)
    {
        var path = Path.Combine(dir, name);
        // The script gets the target path first and then the extra arguments. A nonzero exit fails
        // the test, with the script's combined output as the message.
        var (code, output) = Run("python3", dir, [Path.Combine(Root, "scripts", "make_lix.py"), path, .. args]);
        Assert.True(code == 0, output);
        return path;
    }

    public static (int Code, string Output) Run(string file, string dir, IEnumerable<string> args, string? input = null, int timeoutMs = 120000)
    {
        // Stdin is redirected even when there is no input, so closing it gives the child an
        // immediate end of file.
        var psi = new ProcessStartInfo(file) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = new StringBuilder();
        // Both handlers append to one builder from thread-pool threads, hence the lock. The null
        // Data sent at end of stream adds an empty line.
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        if (input != null) p.StandardInput.Write(input);
        p.StandardInput.Close();
        // On timeout the whole process tree is killed, and the output captured so far becomes the
        // exception message.
        if (!p.WaitForExit(timeoutMs)) { p.Kill(true); throw new TimeoutException(output.ToString()); }
        // The parameterless WaitForExit also waits for the redirected streams to drain, so the
        // returned output is complete.
        p.WaitForExit();
        lock (output) return (p.ExitCode, output.ToString());
    }

    /// <summary>Runs the console program from the folder that holds the boxes' links.</summary>
    public static (int Code, string Output) Console(string dir, params string[] args) =>
        Run("dotnet", dir, [Path.Combine(Out, "Calvoro.PT.ConsoleApp.dll"), .. args]);
}

/// <summary>A started stand-in program (box or cloud); its output is kept, it is killed on Dispose.</summary>
sealed class StandIn : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();
    /// <summary>
    /// Set by the first stdout line, which the constructor takes as the sign that the program is
    /// up.
    /// </summary>
    readonly ManualResetEventSlim started = new();

    public StandIn(string dll, string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(Repo.Out, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        process = Process.Start(psi)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); started.Set(); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Only stdout lines set the event, so a program that writes only to stderr fails here
        // after 30 seconds.
        Assert.True(started.Wait(30000), "stand-in did not start: " + Output);
    }

    /// <summary>A stand-in box: port, firmware version, compatibility, hardware id, options.</summary>
    public static StandIn Box(string dir, string port, string hwId = "4660", params string[] options) =>
        new("PbBox.dll", dir, [port, "3.0", "2", hwId, .. options]);

    public string Output { get { lock (output) return output.ToString(); } }

    public void Dispose()
    {
        // Kill(true) also ends child processes. The wait makes sure the process has ended before
        // its handle is released.
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
        process.Dispose();
    }
}
