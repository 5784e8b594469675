/*
 * Runs the console program end to end against StandIn boxes in a per-test temporary directory,
 * then checks its exit code, its output and the commands each box logged. xUnit builds a fresh
 * instance for every test, so the constructor makes a new directory with a package in it, and
 * Dispose deletes that directory. Failures are checked as exact exit codes, so each scenario pins
 * down one number. Box logs are read with Count, which matches whole command lines only.
 */
using System.Text.RegularExpressions;

namespace Calvoro.PT.Tests;

/// <summary>The console jobs (J1-J9) and PTransport_new (J17), run as a user runs them.</summary>
public class ConsoleTests : IDisposable
{
    readonly string dir = Repo.TempDir();
    readonly string lix;

    public ConsoleTests()
    {
        // One package per test, for hardware id 4660 with a single preservation area;
        // J9_HardwareIdMismatchStopsProgramming relies on a box whose id, 1111, differs from it.
        lix = Repo.MakeLix(dir, "app.lix", "--hwid", "4660", "--hwdataversion", "1", "--preserve", "1F00:100");
    }

    /// <summary>
    /// Deletes recursively, which also removes the COM9 link that J5 creates.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>How often the box logged a command (its answers are logged indented).</summary>
    static int Count(string text, string command) => Regex.Matches(text, "^" + Regex.Escape(command) + "$", RegexOptions.Multiline).Count;

    [Fact]
    public void J1_ProgramsTargetFromLocalPackage()
    {
        using var box = StandIn.Box(dir, "COM7");
        // Only one box exists, so the console uses COM7 without being given -port.
        var (code, output) = Repo.Console(dir, "-lix:" + lix);
        Assert.True(code == 0, output);
        Assert.Contains("Programming finished", output);
        Assert.Contains("feLix commit", box.Output);
        Assert.Contains("Prog flash", box.Output);
    }

    [Fact]
    public void J2_SamePackageOnBoxIsNotUploadedAgain()
    {
        using var box = StandIn.Box(dir, "COM7");
        Assert.Equal(0, Repo.Console(dir, "-lix:" + lix).Code);
        var (code, output) = Repo.Console(dir, "-lix:" + lix);
        Assert.True(code == 0, output);
        Assert.Contains("Same file already loaded on PB", output);
        // The first run uploads and commits the package, and the second finds the same file
        // already on the box. The log therefore holds one commit but two flashes.
        Assert.Equal(1, Count(box.Output, "feLix commit"));
        Assert.Equal(2, Count(box.Output, "Prog flash"));
    }

    [Fact]
    public void J3_NoProgWritesThePackageOnly()
    {
        using var box = StandIn.Box(dir, "COM7");
        // With -noprog the run stops once the package is committed and sends no flash command.
        var (code, output) = Repo.Console(dir, "-lix:" + lix, "-noprog");
        Assert.True(code == 0, output);
        Assert.Contains("feLix commit", box.Output);
        Assert.DoesNotContain("Prog flash", box.Output);
    }

    [Fact]
    public void J4_EraseClearsTheBoxAfterProgramming()
    {
        using var box = StandIn.Box(dir, "COM7");
        var (code, output) = Repo.Console(dir, "-lix:" + lix, "-erase");
        Assert.True(code == 0, output);
        Assert.Contains("Lix file erased from PB", output);
        var log = box.Output;
        // The check uses the last erase in the log, so an erase logged earlier in the run cannot
        // satisfy it; that last erase must come after the flash.
        Assert.True(log.LastIndexOf("feLix erase") > log.IndexOf("Prog flash"), log);
    }

    [Fact]
    public void J5_PortChoice()
    {
        // With no box in the directory the run ends with 110. With two boxes it ends with 105 and
        // lists both ports.
        Assert.Equal(110, Repo.Console(dir, "-lix:" + lix).Code);
        using var box7 = StandIn.Box(dir, "COM7");
        using var box8 = StandIn.Box(dir, "COM8");
        var (code, output) = Repo.Console(dir, "-lix:" + lix);
        Assert.Equal(105, code);
        Assert.Contains("COM7", output);
        Assert.Contains("COM8", output);
        // A named port that does not exist gives 104. "com8" in lower case still finds COM8, so
        // only that box is flashed.
        Assert.Equal(104, Repo.Console(dir, "-lix:" + lix, "-port:COM9").Code);
        Assert.Equal(0, Repo.Console(dir, "-lix:" + lix, "-port:com8").Code);
        Assert.Contains("Prog flash", box8.Output);
        Assert.DoesNotContain("Prog flash", box7.Output);

        // A port that is there but cannot be opened ends the run instead of leaving it waiting.
        File.CreateSymbolicLink(Path.Combine(dir, "COM9"), "/dev/null");
        // The link named COM9 now exists in the directory where the console looks for ports, so
        // the argument that gave 104 above now gives 111.
        Assert.Equal(111, Repo.Console(dir, "-lix:" + lix, "-port:COM9").Code);
    }

    [Fact]
    public void J6_ArgumentMistakes()
    {
        // Giving no arguments ends with 101. A relative path and a non-.lix extension both give
        // 102, and a full path to a missing .lix file gives 103.
        Assert.Equal(101, Repo.Console(dir).Code);
        Assert.Equal(102, Repo.Console(dir, "-lix:app.lix").Code);
        Assert.Equal(102, Repo.Console(dir, "-lix:" + Path.Combine(dir, "app.txt")).Code);
        Assert.Equal(103, Repo.Console(dir, "-lix:" + Path.Combine(dir, "none.lix")).Code);
    }

    [Fact]
    public void J7_CloudDownloads()
    {
        var cloudDir = Path.Combine(dir, "cloud");
        Directory.CreateDirectory(cloudDir);
        // Three of the cloud packages are for hardware id 4660: released 1.0, released 2.0 and
        // prototype 2.1. The fourth is a released 1.5 for 1111, so the choice depends on state,
        // version and id.
        foreach (var (name, hwId) in new[] { ("app_1.0_4660_released", "4660"), ("app_2.0_4660_released", "4660"), ("app_2.1_4660_proto", "4660"), ("app_1.5_1111_released", "1111") })
        {
            Repo.MakeLix(cloudDir, name + ".lix", "--hwid", hwId, "--hwdataversion", "1", "--desc", name);
        }
        // Starts the LixCloud StandIn serving the cloud folder. Like the box, it is disposed when
        // the test ends.
        using var cloud = new StandIn("LixCloud.dll", dir, "7071", cloudDir, "test-code");
        using var box = StandIn.Box(dir, "COM7");

        // -released picks 2.0, the newest released package for the box's hardware id, over the
        // prototype 2.1 and over the 1.5 built for 1111.
        var (code, output) = Repo.Console(dir, "-key:app", "-released");
        Assert.True(code == 0, output);
        Assert.Contains("app_2.0_4660_released.lix", output);
        Assert.Contains("Programming finished", output);
        // -version:1.0 selects that version. With no filter the newest package, the 2.1 prototype,
        // is taken, and an unknown key ends with 113.
        Assert.Contains("app_1.0_4660_released.lix", Repo.Console(dir, "-key:app", "-version:1.0").Output);
        Assert.Contains("app_2.1_4660_proto.lix", Repo.Console(dir, "-key:app").Output);
        Assert.Equal(113, Repo.Console(dir, "-key:other", "-released").Code);
    }

    [Fact]
    public void J7_CloudPlatformIsChosenWhenTheHardwareIdCannotBeRead()
    {
        var cloudDir = Path.Combine(dir, "cloud");
        Directory.CreateDirectory(cloudDir);
        Repo.MakeLix(cloudDir, "app_1.0_4660_released.lix", "--hwid", "4660");
        Repo.MakeLix(cloudDir, "app_1.0_1111_released.lix", "--hwid", "1111");
        using var cloud = new StandIn("LixCloud.dll", dir, "7071", cloudDir, "test-code");
        // The box fails its hardware id read with 230, so the console has to ask which platform to
        // use.
        using var box = StandIn.Box(dir, "COM7", "4660", "--fail", "get_hw_id=230");

        // Goes through Repo.Run so standard input can be given. The lines answer the prompts in
        // order: "7" is refused as an invalid selection, "1111" picks that platform, and "y"
        // answers the next question.
        var (code, output) = Repo.Run("dotnet", dir, [Path.Combine(Repo.Out, "Calvoro.PT.ConsoleApp.dll"), "-key:app", "-released"], input: "7\n1111\ny\n");
        Assert.Contains("Select platform you want to use", output);
        Assert.Contains("Invalid selection.", output);
        Assert.Contains("app_1.0_1111_released.lix", output);
        Assert.True(code == 0, output);
    }

    [Fact]
    public void J7_NoCloudFunctionCodeConfigured()
    {
        // A copy of the program whose settings select an environment without a code.
        var copy = Path.Combine(dir, "out");
        Directory.CreateDirectory(copy);
        foreach (var file in Directory.GetFiles(Repo.Out))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }
        var settings = Path.Combine(copy, "appsettings.json");
        // Changes the selected environment from Test to Dev in the copy's appsettings.json. With
        // no box started, the run then ends with 112.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"SelectedEnvironment\": \"Test\"", "\"SelectedEnvironment\": \"Dev\""));
        var (code, output) = Repo.Run("dotnet", dir, [Path.Combine(copy, "Calvoro.PT.ConsoleApp.dll"), "-key:app", "-released"]);
        Assert.True(code == 112, output);
    }

    [Fact]
    public void J8_FastRaisesTheLinkAfterTheVersionCheck()
    {
        using var box = StandIn.Box(dir, "COM7");
        Assert.Equal(0, Repo.Console(dir, "-lix:" + lix, "-fast").Code);
        var log = box.Output;
        Assert.Contains("IB hispeed", log);
        // -fast may raise the link only after the box version has been read.
        Assert.True(log.IndexOf("IB version") < log.IndexOf("IB hispeed"), log);
    }

    [Fact]
    public void J9_BoxErrorCodeBecomesTheExitCode()
    {
        // The box answers the flash command with error 215, and the console returns that as its
        // exit code.
        using var box = StandIn.Box(dir, "COM7", "4660", "--fail", "flash=215");
        var (code, output) = Repo.Console(dir, "-lix:" + lix);
        Assert.True(code == 215, output);
    }

    [Fact]
    public void J9_HardwareIdMismatchStopsProgramming()
    {
        // The box reports 1111 while the package says 4660, so no flash command reaches the box.
        using var box = StandIn.Box(dir, "COM7", "1111");
        var (_, output) = Repo.Console(dir, "-lix:" + lix);
        Assert.Contains("does not match the one on device (1111)", output);
        Assert.DoesNotContain("Prog flash", box.Output);
    }

    [Fact]
    public void DamagedPackageExitsWithLoadError()
    {
        // --bad-crc builds a package whose checksum does not match. The run ends with 106 before
        // anything is committed on the box.
        var bad = Repo.MakeLix(dir, "bad.lix", "--bad-crc");
        using var box = StandIn.Box(dir, "COM7");
        var (code, output) = Repo.Console(dir, "-lix:" + bad);
        Assert.True(code == 106, output);
        Assert.Contains("incorrect CRC", output);
        Assert.DoesNotContain("feLix commit", box.Output);
    }

    [Fact]
    public void J17_PTransportNewStartsAndExits()
    {
        // Starts the other program with no arguments and expects it to exit with 0.
        Assert.Equal(0, Repo.Run("dotnet", dir, [Path.Combine(Repo.Out, "PTransport_new.dll")]).Code);
    }
}
