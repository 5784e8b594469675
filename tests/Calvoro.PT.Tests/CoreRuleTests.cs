/*
 * Checks the rules the core jobs rely on, partly by calling the package, parser and encoder
 * classes directly and partly through CoreRig against a StandIn box. Package refusals,
 * instruction-page splitting and image record checksums need no box. Preservation overlap,
 * compatibility level, missing external images and the hardware id check run a real operation and
 * inspect both Text and the box log. Parse feeds text to the parser that ParserFactory picks for
 * the file extension.
 */
using System.Text;
using Calvoro.PT.Core;

namespace Calvoro.PT.Tests;

/// <summary>The rules the core jobs rest on: package, instruction pages, preservation, images, hardware id.</summary>
public class CoreRuleTests
{
    [Theory]
    [InlineData("--bad-crc", typeof(IncorrectCrcException), "has incorrect CRC")]
    [InlineData("--targets 4", typeof(LixFileVersionException), "Maximum target number is 3")]
    [InlineData("--min-tool-version 1.1", typeof(LixFileVersionException), "needs tool version 1.1 or newer")]
    public void PackageReaderRefuses(string args, Type refusal, string message)
    {
        var dir = Repo.TempDir();
        // Each option string is split at spaces, so "--targets 4" becomes two arguments.
        var lix = Repo.MakeLix(dir, "app.lix", args.Split(' '));
        // The reader is given 1 and 0, the same numbers CoreRig reports as its GUI version, so a
        // package needing 1.1 is refused.
        var ex = Assert.Throws(refusal, () => new LixFile(lix, 1, 0));
        Assert.Contains(message, ex.Message);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task CorruptPackageSelectionStaysFailed()
    {
        using var rig = new CoreRig();
        await rig.Connect();
        var lix = Repo.MakeLix(rig.Dir, "app.lix", "--bad-crc");
        var loaded = rig.Expect("lix");
        rig.Core.OnLixFileSelected(CoreRig.Port, lix, false, false);
        // "True" means the load failed. The half-second wait gives any later reload time to
        // appear, and neither a success nor "Idle" may follow.
        Assert.Equal("True", await loaded);
        await Task.Delay(500);
        Assert.DoesNotContain("lix: False", rig.Text);
        Assert.DoesNotContain("Idle", rig.Text);
    }

    [Fact]
    public async Task FailedBoxReadIsReportedOnce()
    {
        using var rig = new CoreRig("3.0", "4660", "--fail", "check_commit=215");
        await rig.Connect();
        // The box fails check_commit. A start on COM7 and one on COM9, where no box exists, must
        // each report one failed check, and none may succeed.
        rig.Core.OnWorkspaceStartedConsole(CoreRig.Port);
        rig.Core.OnWorkspaceStartedConsole("COM9");
        Assert.Equal(2, CoreRig.Count(rig.Text, "check: True"));
        Assert.DoesNotContain("check: False", rig.Text);
        Assert.Contains("Failed to load PB image information", rig.Text);
    }

    [Fact]
    public void DeviceMonitorStopsBeforeItStarted() => DeviceChangedMonitor.Instance.Stop();

    [Theory]
    [InlineData("M")]
    [InlineData("H")]
    public async Task MissingExternalFlashImageStopsTheDownload(string type)
    {
        using var rig = new CoreRig();
        await rig.Connect();
        var lix = Repo.MakeLix(rig.Dir, "app.lix", "--hwtype", type);
        await rig.Select(lix);
        // Points the entry at an external image that does not exist in Dir, for both hardware
        // types.
        rig.Workspace.TargetEntries.Single().UpdateExternalFileInfo(["ext.hex"]);
        Assert.Equal("True:0", await rig.Run(() => rig.Core.DownloadLixFile(CoreRig.Port, lix, false), check: true));
        Assert.Contains("File \"ext.hex\" does not exist", rig.Text);
        Assert.DoesNotContain("feLix commit", rig.Box.Output);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task PackageNeedingHigherBoxCompatibilityIsNotWritten(bool program)
    {
        using var rig = new CoreRig();
        await rig.Connect();
        // --ib30comp 3 asks for level 3 while the rig's box reports 2, so neither download nor
        // download-and-program may erase the box.
        var lix = Repo.MakeLix(rig.Dir, "app.lix", "--ib30comp", "3", "--hwid", "4660", "--hwdataversion", "1");
        await rig.Select(lix);
        // The cast gives both method groups the common delegate type that the conditional needs.
        Assert.Equal("True:0", await rig.Run(() => (program ? rig.Core.DownloadLixFileAndProgram : (Action<string, string, bool>)rig.Core.DownloadLixFile)(CoreRig.Port, lix, false), check: true));
        Assert.Contains("needs PB compatibility level 3, but the connected PB supports level 2", rig.Text);
        Assert.DoesNotContain("feLix erase", rig.Box.Output);
    }

    [Fact]
    public void InstructionPagesSplitAndReadBack()
    {
        var dir = Repo.TempDir();
        // A 400-character description makes the instructions longer than one 256-byte page.
        var desc = new string('d', 400);
        var lix = Repo.MakeLix(dir, "app.lix", "--hwid", "4660", "--hwdataversion", "2", "--desc", desc, "--preserve", "1F00:100");
        var target = new LixFile(lix, 1, 0).Targets[0];

        // Each page arrives as Base64. Decoded, every page but the last is 256 bytes, and the last
        // holds 1 to 256.
        var pages = target.FelixInstructions(null!, null!).Select(Convert.FromBase64String).ToList();
        Assert.True(pages.Count > 1);
        Assert.All(pages.SkipLast(1), page => Assert.Equal(256, page.Length));
        Assert.InRange(pages[^1].Length, 1, 256);
        var text = Encoding.ASCII.GetString(pages.SelectMany(page => page).ToArray());
        // Joined as ASCII, the pages end with the closing tag and a NUL.
        Assert.EndsWith("</instr>\0", text);

        // NULs are dropped and the text is wrapped in one root element, so the parser sees a
        // single document whose entry gives back the description, ids and area.
        var readBack = new FeLixInstrParser("<root>" + text.Replace("\0", "") + "</root>");
        var entry = readBack.Entries.Single();
        Assert.Equal(desc, entry.FileInfo);
        Assert.Equal(4660u, entry.HardwareId);
        Assert.Equal(2u, entry.HardwareDataVersion);
        Assert.Equal([new("1F00", "100")], entry.GetPreservationBlocks());
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Areas are hex start:length. In the first set, 0x1000 + 0x200 = 0x1200 covers 0x1100, so it
    /// is refused. In the second, 0x1000 + 0x100 ends at 0x1100, exactly where the other area
    /// starts, so it is written.
    /// </summary>
    [Theory]
    [InlineData("1000:200 1100:10", true)]
    [InlineData("1100:10 1000:100", false)]
    public async Task OverlappingPreservationAreasAreRefused(string areas, bool refused)
    {
        using var rig = new CoreRig();
        await rig.Connect();
        var image = Path.Combine(rig.Dir, "image.hex");
        File.WriteAllText(image, Images.Hex(0x1000, Images.Data(64)));
        rig.Preserve = areas.Split(' ').Select(a => new KeyValuePair<string, string>(a.Split(':')[0], a.Split(':')[1])).ToList();

        Assert.Equal($"{refused}:0", await rig.Run(() => rig.Core.DownloadFirmware(CoreRig.Port, 12, image), check: true));
        Assert.Equal(refused, rig.Text.Contains("Preservation blocks addresses overlap. Area 1000 with length 200 overlaps 1100"));
        // A refused download commits nothing on the box.
        Assert.Equal(refused, !rig.Box.Output.Contains("feLix commit"));
    }

    /// <summary>
    /// An Intel HEX data record at 0x100 and an S1 record at 0, each with 16 data bytes.
    /// </summary>
    [Theory]
    [InlineData(".hex", ":10010000214601360121470136007EFE09D2190140", ":00000001FF", 0x100, "214601360121470136007EFE09D21901")]
    [InlineData(".mot", "S1130000285F245F2212226A000424290008237C2A", "S9030000FC", 0, "285F245F2212226A000424290008237C")]
    public void ImageRecordChecksums(string ext, string record, string end, ulong address, string data)
    {
        var storage = Parse(ext, record + "\n" + end + "\n");
        Assert.Equal(address, storage.LowestAddress);
        Assert.Equal(Convert.FromHexString(data), storage.GetRegions().Single().Value);

        // Adds one to the last checksum byte mod 256, e.g. 40 becomes 41, and the parser must then
        // throw IncorrectCrcException.
        var damaged = record[..^2] + ((Convert.ToByte(record[^2..], 16) + 1) & 0xFF).ToString("X2");
        Assert.Throws<IncorrectCrcException>(() => Parse(ext, damaged + "\n" + end + "\n"));
    }

    [Fact]
    public void SameDataAsHexAndMotGivesSameBlocks()
    {
        var data = Images.Data(700);
        // The 700 bytes start 0x40 below the 64 KiB boundary, so Images.Hex emits a second type 4
        // record.
        var fromHex = Parse(".hex", Images.Hex(0xFFC0, data));
        var mot = string.Concat(new MotFileEncoder(fromHex).GetEncodedStrings());
        // An S-record checksum is the ones' complement of the byte sum, so count, address, data
        // and checksum add to FF mod 256. line[2..] skips the "S" and the type digit.
        Assert.All(mot.Split("\r\n", StringSplitOptions.RemoveEmptyEntries),
            line => Assert.Equal(0xFF, Convert.FromHexString(line[2..]).Sum(b => b) & 0xFF));
        var fromMot = Parse(".mot", mot);

        var blocks = fromHex.GetDataBlocks().ToList();
        // The blocks start at 0xFFC0, 0x100C0 and 0x101C0. The first two hold 256 bytes each, with
        // the first spanning the boundary, and the last holds the remaining 188. The S-record
        // parse must give the same addresses and bytes.
        Assert.Equal([0xFFC0ul, 0x100C0ul, 0x101C0ul], blocks.Select(b => b.BlockAdress));
        Assert.Equal(data, blocks.SelectMany(b => b.BlockData));
        Assert.Equal(blocks.Select(b => b.BlockAdress), fromMot.GetDataBlocks().Select(b => b.BlockAdress));
        Assert.Equal(data, fromMot.GetDataBlocks().SelectMany(b => b.BlockData));
    }

    static BinaryDataContainer Parse(string ext, string text)
    {
        var storage = new BinaryDataContainer();
        using var reader = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(text)));
        ParserFactory.CreateParser("image" + ext).Parse(reader, storage);
        return storage;
    }

    /// <summary>
    /// Five outcomes. Matching ids program the device. A different id or data version is refused. A
    /// package without an id is refused after the answer n. A box whose id read fails goes on after
    /// the answer y.
    /// </summary>
    [Theory]
    [InlineData("4660", "", "--hwid 4660 --hwdataversion 1", "", "", true)]
    [InlineData("4661", "", "--hwid 4660 --hwdataversion 1", "", "Hardware ID from lix file (4660) does not match the one on device (4661).", false)]
    [InlineData("4660", "--iddata 2", "--hwid 4660 --hwdataversion 1", "", "Hardware ID data version from lix file (1) does not match the one on device (2).", false)]
    [InlineData("4660", "", "--desc NoId", "n", "LIX file do not contain Hardware ID, please ensure compatibility.", false)]
    [InlineData("4660", "--fail get_hw_id=230", "--hwid 4660", "y", "Target device has no HWID.", true)]
    public async Task HardwareIdCheckOutcomes(string boxHwId, string boxOptions, string lixArgs, string answer, string message, bool programmed)
    {
        using var rig = new CoreRig("3.0", boxHwId, boxOptions.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        await rig.Connect();
        var lix = Repo.MakeLix(rig.Dir, "app.lix", lixArgs.Split(' '));
        await rig.Select(lix);
        // Set after Select so the answer waits for the question asked during programming.
        rig.Answer(answer);

        // The operation ends without error in every case, refusals included. Whether the box
        // flashed and committed shows the outcome.
        Assert.Equal("False:0", await rig.Run(() => rig.Core.DownloadLixFileAndProgram(CoreRig.Port, lix, false), check: true));
        Assert.True(rig.Text.Contains(message), rig.Text + rig.Box.Output);
        Assert.Equal(programmed, rig.Box.Output.Contains("Prog flash: result 0"));
        Assert.Equal(programmed, rig.Box.Output.Contains("feLix commit"));
    }
}
