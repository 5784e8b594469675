/*
 * Drives CoreLogic the way the GUI does, against a StandIn box whose link is created in a
 * temporary working directory, and checks operation results and the box's command log. CoreRig
 * serves as both the workspace manager and the feLix settings that CoreLogic calls back into. Each
 * finished callback becomes a line in Text and completes any awaiter that Expect registered for
 * that kind. The rig swaps Console.Out, Console.In and the current directory for the whole
 * process, so it must be disposed to put them back. Images generates byte patterns and Intel HEX
 * text for the firmware and image tests.
 */
using System.Collections.Concurrent;
using System.Text;
using Calvoro.PT.ConsoleApp.Services;
using Calvoro.PT.Core;
using Calvoro.PT.Transport;

namespace Calvoro.PT.Tests;

/// <summary>
/// CoreLogic joined to the console's own mocks, as ProgramService joins them, connected to a stand-in
/// box whose link is in the current directory. Messages (the mocks print them) are kept in Text;
/// questions are answered from Answer(...). The finished callbacks can be awaited with Expect.
/// </summary>
sealed class CoreRig : IWorkspaceManager, IFelixSettings, IDisposable
{
    /// <summary>
    /// The name the box is started under, which every core call uses.
    /// </summary>
    public const string Port = "COM7";
    public readonly string Dir = Repo.TempDir();
    public readonly WorkspaceMock Workspace = new();
    public readonly CoreLogic Core;
    public readonly StandIn Box;
    /// <summary>
    /// Preservation areas handed out by PreservationBlocks, as address and length strings such as
    /// ("1F00", "100").
    /// </summary>
    public List<KeyValuePair<string, string>>? Preserve;
    public bool Lin;
    /// <summary>
    /// Saved so Dispose can restore the process-wide directory and console streams.
    /// </summary>
    readonly string oldDir = Directory.GetCurrentDirectory();
    readonly TextWriter oldOut = Console.Out;
    readonly TextReader oldIn = Console.In;
    readonly StringWriter text = new();
    readonly TextWriter output;
    /// <summary>
    /// Holds one pending awaiter per kind. A second Expect for the same kind replaces the first.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCompletionSource<string>> waits = new();

    public CoreRig(string version = "3.0", string hwId = "4660", params string[] options)
    {
        // The box gets the port, firmware version, "2" and hardware id ahead of any extra options.
        // The "2" matches the level 2 that PackageNeedingHigherBoxCompatibilityIsNotWritten
        // expects in its message.
        Box = new StandIn("PbBox.dll", Dir, [Port, version, "2", hwId, .. options]);
        // The box's link lives in Dir and is found through the current directory, so the directory
        // must change before any connect.
        Directory.SetCurrentDirectory(Dir);
        // Text locks this same synchronized wrapper, so callbacks on other threads cannot
        // interleave with a read.
        output = TextWriter.Synchronized(text);
        Console.SetOut(output);
        // Starts with one empty answer, so a question asked before a test calls Answer reads a
        // blank line rather than real console input.
        Answer("");
        Core = new CoreLogic(new ConnectionStatusMock(false), this);
    }

    public string Text { get { lock (output) return text.ToString(); } }

    public void Answer(params string[] lines) => Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));

    public Task<string> Expect(string kind)
    {
        // Continuations run asynchronously, so the test does not resume inside the core's callback
        // on the core's thread.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        waits[kind] = tcs;
        // A signal that never arrives fails the await after 60 s with TimeoutException.
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    void Signal(string kind, string detail)
    {
        // Every signal goes into Text whether or not anyone waits. A registered awaiter is removed
        // as it completes, so each awaiter completes only once.
        output.WriteLine($"{kind}: {detail}");
        if (waits.TryRemove(kind, out var tcs)) tcs.TrySetResult(detail);
    }

    public async Task Connect()
    {
        await Core.OnUSBDeviceChanged(true, 1, false, _ => { });
        // Registered before ConnectDevice, so a ConnectionEstablished that arrives quickly is not
        // lost.
        var connected = Expect("connected");
        await Core.ConnectDevice(Port, false);
        // On timeout the failure shows both the rig's text and the box log.
        try { await connected; }
        catch (TimeoutException) { Assert.Fail("not connected:\n" + Text + Box.Output); }
    }

    /// <summary>Selects a package as the GUI does (watching its file) and waits until it is loaded.</summary>
    public async Task Select(string lix)
    {
        // Registered before the call so the load callback cannot arrive first. "False" means the
        // package loaded without error.
        var loaded = Expect("lix");
        Core.OnLixFileSelected(Port, lix, false, false);
        Assert.Equal("False", await loaded);
    }

    /// <summary>
    /// Starts an operation and waits for its OnOperationFinished ("error:code"); with check, also for the
    /// box read-back after it, until the box's log (read apart from the port) shows that last command.
    /// </summary>
    public async Task<string> Run(Action start, bool check = false)
    {
        // The last command the box logs for a read-back. It is counted before start runs, so only
        // a new one counts.
        const string lastCommand = "feLix check_commit: result";
        var checks = Count(Box.Output, lastCommand);
        var op = Expect("op");
        // Both awaiters are registered before start runs.
        var checkedBox = check ? Expect("check") : Task.FromResult("");
        start();
        var result = await op;
        await checkedBox;
        // Example: if the log already holds one read-back, checks is 1 and the box must log a
        // second within BoxSaid's 5 s.
        Assert.True(!check || BoxSaid(lastCommand, checks + 1), Box.Output);
        return result;
    }

    /// <summary>Whether the box's log holds what at least that many times, within 5 s.</summary>
    public bool BoxSaid(string what, int times = 1)
    {
        // Polls every 50 ms for up to 100 rounds, which gives the 5 s limit.
        for (int i = 0; i < 100 && Count(Box.Output, what) < times; i++) Thread.Sleep(50);
        return Count(Box.Output, what) >= times;
    }

    /// <summary>
    /// Counts substring occurrences, so a match inside a longer line also counts. For example,
    /// "a-b-a".Split("a") gives 3 parts, hence 2.
    /// </summary>
    public static int Count(string text, string what) => text.Split(what).Length - 1;

    /// <summary>
    /// Reported to CoreLogic as GUI version 1.0.
    /// </summary>
    public int GuiVersionMajor => 1;
    public int GuiVersionMinor => 0;
    public IProgressCallback GetProgressCallbackInterface(string portName) => new ProgressCallbackMock();
    public IUserInteraction GetUserInteractionInterface(string portName) => new UserInteractionMock(true);
    public IWorkspace GetWorkspace(string portName) => Workspace;
    public ILixSettings GetLixSettingsInterface(string portName) => Workspace;
    public IFelixSettings GetFelixSettingsInterface(string portName) => this;
    /// <summary>
    /// Reduces the finished callback to "error:code", e.g. "True:215" when the box failed with 215.
    /// </summary>
    public void OnOperationFinished(bool error, uint transportErrorCode = 0) => Signal("op", $"{error}:{transportErrorCode}");
    public Task ConnectionEstablished(string portName) { Signal("connected", portName); return Task.CompletedTask; }
    public void LixFileLoaded(bool isError) => Signal("lix", isError.ToString());
    public void CheckFinished(bool isError) => Signal("check", isError.ToString());
    public void OnDisconnect(string portName) { }

    public IEnumerable<KeyValuePair<string, string>> PreservationBlocks() => Preserve!;
    public bool IncludeLinSection => Lin;
    public string LinNad => "0A";
    public string LinHwid => "00001234";

    public void Dispose()
    {
        Core.Dispose();
        Console.SetOut(oldOut);
        Console.SetIn(oldIn);
        Directory.SetCurrentDirectory(oldDir);
        Box.Dispose();
        Directory.Delete(Dir, true);
    }
}

/// <summary>Intel HEX text for test images.</summary>
static class Images
{
    /// <summary>
    /// Byte i is the low byte of i*7+seed. With seed 3 the bytes start 3, 10, 17, and byte 37 is
    /// 262 &amp; 0xFF = 6.
    /// </summary>
    public static byte[] Data(int size, int seed = 3) => Enumerable.Range(0, size).Select(i => (byte)(i * 7 + seed)).ToArray();

    public static string Hex(ulong address, byte[] data)
    {
        var sb = new StringBuilder();
        // Writes 16-byte data records. An extended linear address record (type 4, upper 16 bits)
        // comes before the first line and before every line whose low 16 bits have just wrapped.
        // For example, 700 bytes at 0xFFC0 give 0000 at offset 0 and 0001 at offset 0x40, where
        // the address reaches 0x10000.
        for (int offset = 0; offset < data.Length; offset += 16)
        {
            var a = address + (ulong)offset;
            if (offset == 0 || (a & 0xFFFF) < 16)
                sb.Append(Line(4, 0, [(byte)(a >> 24), (byte)(a >> 16)]));
            sb.Append(Line(0, (int)(a & 0xFFFF), data.Skip(offset).Take(16).ToArray()));
        }
        // Intel HEX end-of-file record.
        return sb.Append(":00000001FF\n").ToString();
    }

    public static string Line(int type, int address, byte[] data)
    {
        // Record layout: byte count, 16-bit address high then low, record type, then the data.
        byte[] record = [(byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type, .. data];
        // The checksum is the two's complement of the low byte of the sum, so all record bytes add
        // to 0 mod 256. The end record's bytes 00 00 00 01 sum to 1, so its checksum is FF.
        return ":" + Convert.ToHexString([.. record, (byte)-record.Sum(b => b)]) + "\n";
    }
}

/// <summary>The core operations the GUI drives (J10-J13), through CoreLogic against a stand-in box.</summary>
public class CoreJobTests
{
    /// <summary>
    /// Runs once with Intel HEX and a LIN section, and once with Motorola S-records and no LIN
    /// section.
    /// </summary>
    [Theory]
    [InlineData(".hex", true)]
    [InlineData(".mot", false)]
    public async Task J10_DownloadFirmwareWritesImageWithPreservationAreas(string ext, bool lin)
    {
        using var rig = new CoreRig();
        await rig.Connect();
        var image = Path.Combine(rig.Dir, "image" + ext);
        var data = Images.Data(600);
        // Writes the same 600 bytes at 0x1000 in either format.
        File.WriteAllText(image, ext == ".hex" ? Images.Hex(0x1000, data) : MotText(0x1000, data));
        rig.Preserve = [new("1F00", "100"), new("2000", "80")];
        rig.Lin = lin;

        // check waits for the box read-back, after which Workspace holds what is on the box.
        Assert.Equal("False:0", await rig.Run(() => rig.Core.DownloadFirmware(CoreRig.Port, 12, image), check: true));

        // The box log must hold exactly three successful download_image results for this image.
        Assert.Equal(3, CoreRig.Count(rig.Box.Output, "feLix download_image: result 0"));
        // The read-back must show a single entry of type M that carries the preservation areas
        // that were sent.
        var onBox = rig.Workspace.UploadedOnPb!.Entries.Single();
        Assert.Equal("M", onBox.TargetName);
        Assert.Equal(rig.Preserve, onBox.GetPreservationBlocks());
    }

    static string MotText(ulong address, byte[] data)
    {
        // Builds S-record text from one record at address through MotFileEncoder.
        var storage = new RecordsStorage();
        storage.AddRecord(data, address);
        return string.Concat(new MotFileEncoder(storage).GetEncodedStrings());
    }

    [Fact]
    public async Task J11_TargetOperations()
    {
        using var rig = new CoreRig();
        await rig.Connect();
        // --addr 100 and --size 300 give a 300-byte image at 0x100, which the UploadFlash check
        // below reads back as Images.Data(300).
        var lix = Repo.MakeLix(rig.Dir, "app.lix", "--hwid", "4660", "--hwdataversion", "1", "--addr", "100", "--size", "300");
        await rig.Select(lix);
        Assert.Equal("False:0", await rig.Run(() => rig.Core.DownloadLixFileAndProgram(CoreRig.Port, lix, false), check: true));

        // After programming, the device compares equal to the box image, reports type M and reads
        // back hardware id 4660.
        Assert.Equal("False:0", await rig.Run(() => rig.Core.CompareImage(CoreRig.Port)));
        Assert.Contains("The image in target device matches the image in PB", rig.Text);
        Assert.Equal("False:0", await rig.Run(() => rig.Core.VerifyType(CoreRig.Port)));
        Assert.Contains("Connected device type: M", rig.Text);
        Assert.Equal("False:0", await rig.Run(() => rig.Core.ReadHwId(CoreRig.Port)));
        Assert.Contains("hardware id 4660", rig.Text);

        var mot = Path.Combine(rig.Dir, "flash.mot");
        // Reads two regions into an S-record file. The first, 0x20 bytes at 0x100, is the start of
        // the image. The second begins 0x100 into the image and is 0x2C long, and 0x100 + 0x2C =
        // 300 reaches the image's end.
        await rig.Core.UploadFlash(CoreRig.Port, [new(0x100, 0x20), new(0x200, 0x2C)], mot);
        var read = new RecordsStorage();
        using (var reader = new StreamReader(mot)) new MotFileParser().Parse(reader, read);
        var expected = Images.Data(300);
        var regions = read.GetRegions().ToList();
        Assert.Equal([0x100ul, 0x200ul], regions.Select(r => r.Key));
        Assert.Equal(expected[..0x20], regions[0].Value);
        Assert.Equal(expected[0x100..], regions[1].Value);

        // Answers the erase question with yes.
        rig.Answer("y");
        Assert.Equal("False:0", await rig.Run(() => rig.Core.EraseTargetDevice(CoreRig.Port)));
        Assert.True(rig.BoxSaid("Prog erase: result 0"));
        // Once the device is erased, the compare ends with an error and code 0.
        Assert.Equal("True:0", await rig.Run(() => rig.Core.CompareImage(CoreRig.Port)));
        Assert.Contains("does not match the stored image", rig.Text);
    }

    /// <summary>
    /// An empty length and a non-hex length each refuse the second download-and-program, with
    /// different messages.
    /// </summary>
    [Theory]
    [InlineData("", "Please, set valid hex numbers for address and length of preservation areas")]
    [InlineData("10G", "Wrong command attribute")]
    public async Task J11_DownloadAndProgramStopsOnABadPreservationArea(string length, string message)
    {
        using var rig = new CoreRig();
        await rig.Connect();
        var lix = Repo.MakeLix(rig.Dir, "app.lix", "--hwid", "4660", "--hwdataversion", "1");
        await rig.Select(lix);
        // The first run programs once, with no preservation area.
        Assert.Equal("False:0", await rig.Run(() => rig.Core.DownloadLixFileAndProgram(CoreRig.Port, lix, false), check: true));

        // Adds area 1F00 with the bad length to the entry read from the box. Only the first run's
        // flash may appear in the log.
        rig.Workspace.TargetEntries.Single().AddPreservationBlock("1F00", length);
        Assert.Equal("True:0", await rig.Run(() => rig.Core.DownloadLixFileAndProgram(CoreRig.Port, lix, false), check: true));
        Assert.True(rig.Text.Contains(message), rig.Text);
        Assert.Equal(1, CoreRig.Count(rig.Box.Output, "Prog flash: result 0"));
    }

    [Fact]
    public async Task J11_FailedProgrammingAndErasingAreReported()
    {
        // The box fails both Prog flash and Prog erase with 215.
        using var rig = new CoreRig("3.0", "4660", "--fail", "Prog.flash=215", "--fail", "Prog.erase=215");
        await rig.Connect();
        var lix = Repo.MakeLix(rig.Dir, "app.lix", "--hwid", "4660", "--hwdataversion", "1");
        await rig.Select(lix);
        Assert.Equal("False:0", await rig.Run(() => rig.Core.DownloadLixFile(CoreRig.Port, lix, false), check: true));

        // A failed program passes the box's 215 on as the transport code. A failed erase is
        // reported with code 0 and a message.
        Assert.Equal("True:215", await rig.Run(() => rig.Core.ProgramDevice(CoreRig.Port, true)));
        rig.Answer("y");
        Assert.Equal("True:0", await rig.Run(() => rig.Core.EraseTargetDevice(CoreRig.Port)));
        Assert.Contains("Erasing failed", rig.Text);
    }

    [Fact]
    public async Task J12_UpdateFirmwareThroughTheBootloader()
    {
        // The box starts at firmware 2.9. The "y" is queued before Connect and answers the
        // question raised there, after which the box resets into 3.0.
        using var rig = new CoreRig("2.9");
        rig.Answer("y");
        await rig.Connect();
        Assert.True(rig.BoxSaid("Reset into firmware 3.0"));

        var given = Path.Combine(rig.Dir, "fw.hex");
        // Builds 0x110 bytes of FF with the first 32 cleared. Bytes 0x100 and 0x101 hold 3 and 1,
        // and after the update the box reports firmware 3.1.
        var firmware = Enumerable.Repeat((byte)0xFF, 0x110).ToArray();
        Array.Clear(firmware, 0, 32);
        firmware[0x100] = 3;
        firmware[0x101] = 1;
        File.WriteAllText(given, Images.Hex(0, firmware));
        Assert.True(await rig.Core.UpdateFirmware(given, CoreRig.Port, false));
        Assert.True(rig.BoxSaid("Reset into firmware 3.1"));

        // Changes the byte after the 3 from 01 to 02 but keeps the record's old checksum, so HEX
        // conversion fails. UpdateFirmware still returns true, and the failure shows only as a
        // message.
        File.WriteAllText(given, Images.Hex(0, firmware).Replace(":100100000301", ":100100000302"));
        Assert.True(await rig.Core.UpdateFirmware(given, CoreRig.Port, false));
        Assert.Contains("Failed to reprogram PB with error: Failed to convert hex file to bin", rig.Text);
    }

    [Fact]
    public void J12_ProgramWithAnOffsetWritesTheImage()
    {
        using var rig = new CoreRig();
        // Uses the transport directly, without CoreLogic. The rig supplies only the box and the
        // working directory.
        var sessions = new SessionManager();
        sessions.DetectDevices(true, 1, _ => { });
        var session = sessions.GetSession(CoreRig.Port);
        session.ConnectPort();
        session.SetProgrammingMode(true);
        session.SetCompatibleSpeed();
        session.StartPortCommunication(true);
        // Builds 0x1100 bytes with the version bytes 3 and 1 at 0x100, as in the bootloader
        // update.
        var firmware = Enumerable.Repeat((byte)0xFF, 0x1100).ToList();
        firmware[0x100] = 3;
        firmware[0x101] = 1;
        var programmer = new IBProgrammer(session.SerialPort);
        programmer.OnProgrammingProgress += _ => { };

        programmer.Program(firmware, 0x1000, 0x100);
        // Programming mode is cleared before disconnecting, after which the box must report the
        // new firmware.
        session.SetProgrammingMode(false);
        session.DisconnectPort();
        Assert.True(rig.BoxSaid("Reset into firmware 3.1"), rig.Box.Output);
    }

    [Fact]
    public async Task J13_SelectedPackageIsReloadedWhenItChanges()
    {
        using var rig = new CoreRig();
        await rig.Connect();
        var lix = Repo.MakeLix(rig.Dir, "app.lix", "--desc", "First");
        await rig.Select(lix);
        Assert.Equal("First", rig.Workspace.TargetEntries.Single().FileInfo);

        // Rewriting app.lix with a new description is picked up by the watch that Select started.
        // The loop polls for up to 100 × 100 ms.
        Repo.MakeLix(rig.Dir, "app.lix", "--desc", "Second");
        for (int i = 0; i < 100 && rig.Workspace.TargetEntries.FirstOrDefault()?.FileInfo != "Second"; i++)
            await Task.Delay(100);
        Assert.Equal("Second", rig.Workspace.TargetEntries.Single().FileInfo);
    }
}
