/*
 * Checks the transport layer: frame CRCs, how box failures turn into exceptions, an upload that
 * stalls midway, and how TaskPool handles a late reply. The box tests go through WithBox. It
 * starts a PbBox program in a temp folder, detects the box, connects, sets the compatible speed
 * and starts communication, then hands the session to the test and disconnects afterwards.
 */
using Calvoro.PT.Transport;

namespace Calvoro.PT.Tests;

/// <summary>The transport's frames and answers: CRC-16/MODBUS, nacks and error codes.</summary>
public class TransportTests
{
    [Fact]
    public void FrameCrcIsModbus()
    {
        // "123456789" is the usual CRC check string, and 0x4B37 is its CRC-16/MODBUS value.
        Assert.Equal(0x4B37, new ModbusCRC().Calculate("123456789"));

        var crc = new CrcCalculator(new ModbusCRC());
        var frame = "<IB cmd='version' />";
        // Appends four uppercase hex digits to the frame in place.
        crc.AppendCRC(ref frame);
        Assert.Matches(">[0-9A-F]{4}$", frame);
        var tampered = frame.Replace("version", "versioN");
        // A valid frame verifies and has its checksum stripped in place. The tampered copy was
        // changed after the CRC was appended, so it fails.
        Assert.True(crc.VerifyCRC(ref frame));
        Assert.Equal("<IB cmd='version' />", frame);
        Assert.False(crc.VerifyCRC(ref tampered));
    }

    /// <summary>Connects to a stand-in box started with options and hands over the session.</summary>
    static void WithBox(Action<DeviceSession> use, params string[] options)
    {
        var dir = Repo.TempDir();
        var oldDir = Directory.GetCurrentDirectory();
        using var box = StandIn.Box(dir, "COM7", "4660", options);
        // Detection runs with the box's folder as the current directory. The finally block
        // restores the old directory even when use throws.
        Directory.SetCurrentDirectory(dir);
        var session = new SessionManager();
        try
        {
            session.DetectDevices(true, 1, _ => { });
            var device = session.GetSession("COM7");
            device.ConnectPort();
            device.SetCompatibleSpeed();
            device.StartPortCommunication(false);
            use(device);
            device.DisconnectPort();
        }
        finally
        {
            Directory.SetCurrentDirectory(oldDir);
        }
        // Runs only when no exception was thrown, so a failed test leaves its folder behind.
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData("Prog.erase=202", 202)]
    [InlineData("version=7", 7)]
    public void BoxAnswersBecomeErrorsWithTheirCode(string failure, int code) => WithBox(device =>
    {
        var ib30 = device.Transport.GetIB30Commands();
        if (failure.StartsWith("Prog"))
        {
            var error = Assert.Throws<TransportError>(() => device.Transport.GetProgCommands().Erase());
            Assert.Equal((uint)code, error.ErrorCode);
            Assert.StartsWith($"Error {code}:", error.Message);
        }
        else
        {
            // With "version=7" the version request is nacked with type 7.
            var nack = Assert.Throws<NackResponseException>(() => ib30.GetVersion(out _, out _, out _, out _, out _, out _, out _, out _));
            Assert.Equal(code, nack.NackResponseType);
            Assert.Contains("IB30 is busy", nack.Message);
        }
    }, "--fail", failure);

    [Fact]
    public void FlashReadWithoutItsNextChunkIsATransportError() => WithBox(device =>
    {
        // The box announces more chunks (224) and then stays silent.
        Assert.Throws<TransportException>(() => device.Transport.GetProgCommands().UploadFlash(0, 16));
    }, "--fail", "Prog.upload_flash=224");

    [Fact]
    public void ReplyAfterTimeoutIsNotTakenForTheNextOperation()
    {
        TaskPool<string, string>? pool = null;
        // Acts as the device: any message except "first" gets its reply from another thread after
        // 200 ms, while "first" gets no reply at all.
        pool = new TaskPool<string, string>(message =>
        {
            if (message != "first") Task.Run(() => { Thread.Sleep(200); pool!.FetchResult(message + " done", 5000); });
        });
        pool.StartOperation("first");
        Assert.Throws<TaskPoolNoResponseException>(() => pool.GetResult(100));
        pool.FinishOperation();
        // This reply to "first" arrives after its operation has finished. The next assertion
        // requires that it is not returned for "second".
        pool.FetchResult("first done", 1000);
        pool.StartOperation("second");
        Assert.Equal("second done", pool.GetResult(5000));
        pool.FinishOperation();
    }
}
