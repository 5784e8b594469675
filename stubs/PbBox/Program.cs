// Stand-in for the Programming Box (PB) that the tool reaches through the CP210x USB serial bridge.
// It opens a pseudo-terminal, keeps its own descriptor of the slave open (so the tool may close and
// reopen the port) and links the slave as COM<n> in the working directory, where the stand-in CP210x
// library (stubs/cp210x) finds it. It answers the tool's XML protocol (an XML element, 4 hex digits of
// CRC-16/MODBUS, "\n\r") with real state: instruction pages and data blocks are stored, committed and
// read back, and a simulated target memory is flashed, compared, erased and read. While the latch file
// COM<n>.latch says the box was reset into its bootloader, the raw bytes go to LpcBootloader instead.
// Usage: PbBox <COMn> <firmware major.minor> <compatibility> <target hardware id>
//              [--iddata <n>] [--type <letter>] [--fail <command>=<result code>]...
// The link (and the latch file) is removed on exit, SIGTERM or Ctrl-C.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace PbBox
{
    internal static class Program
    {
        private static volatile bool stopping;

        private static int Main(string[] args)
        {
            if (args.Length < 4 || !Regex.IsMatch(args[0], "^COM[0-9]+$"))
            {
                Console.Error.WriteLine("Usage: PbBox <COMn> <firmware major.minor> <compatibility> <target hardware id> [--iddata <n>] [--type <letter>] [--fail <command>=<result code>]...");
                return 2;
            }
            var box = new Box(args[0]);
            var version = args[1].Split('.');
            box.FwMajor = byte.Parse(version[0], CultureInfo.InvariantCulture);
            box.FwMinor = version.Length > 1 ? byte.Parse(version[1], CultureInfo.InvariantCulture) : (byte)0;
            box.Compatibility = uint.Parse(args[2], CultureInfo.InvariantCulture);
            box.HardwareId = ParseNumber(args[3]);
            for (int i = 4; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--iddata": box.IdDataVersion = ParseNumber(args[i + 1]); break;
                    case "--type": box.ConnectedType = args[i + 1]; break;
                    case "--fail":
                        var parts = args[i + 1].Split('=');
                        box.Failures[parts[0]] = ParseNumber(parts[1]);
                        break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }

            int master = Native.posix_openpt(Native.O_RDWR | Native.O_NOCTTY);
            if (master < 0 || Native.grantpt(master) != 0 || Native.unlockpt(master) != 0)
            {
                Console.Error.WriteLine("Cannot open a pseudo-terminal");
                return 1;
            }
            string slaveName = Marshal.PtrToStringAnsi(Native.ptsname(master))!;
            // Kept open for the box's whole life: the terminal lives on while the tool closes the port.
            int slave = Native.open(slaveName, Native.O_RDWR | Native.O_NOCTTY);
            var termios = new byte[256];
            Native.tcgetattr(slave, termios);
            Native.cfmakeraw(termios);
            Native.tcsetattr(slave, Native.TCSANOW, termios);

            File.Delete(box.LatchFile);
            File.Delete(box.Port);
            Action<PosixSignalContext> stop = context => { context.Cancel = true; stopping = true; };
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            using var sighup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, stop);
            try
            {
                // The link appears only once the box watches the tool's opens of the terminal.
                box.Run(master, slave, slaveName, () => stopping, () =>
                {
                    File.CreateSymbolicLink(box.Port, slaveName);
                    Console.WriteLine($"PbBox {box.Port} -> {slaveName}: firmware {box.FwMajor}.{box.FwMinor}, compatibility {box.Compatibility}, hardware id {box.HardwareId}");
                });
            }
            finally
            {
                File.Delete(box.Port);
                File.Delete(box.LatchFile);
                Native.close(slave);
                Native.close(master);
                Console.WriteLine($"PbBox {box.Port} removed");
            }
            return 0;
        }

        internal static uint ParseNumber(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : uint.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One target of the stored package: its instruction pages and data blocks.</summary>
    internal sealed class Target
    {
        public SortedDictionary<uint, byte[]> Pages = new SortedDictionary<uint, byte[]>();
        public List<KeyValuePair<uint, byte[]>> Image = new List<KeyValuePair<uint, byte[]>>();
        public List<KeyValuePair<uint, byte[]>> Bootloader = new List<KeyValuePair<uint, byte[]>>();
        public List<KeyValuePair<uint, byte[]>> ExtFlash = new List<KeyValuePair<uint, byte[]>>();

        public IEnumerable<KeyValuePair<uint, byte[]>> TargetBlocks => Image.Concat(Bootloader);
    }

    internal sealed class Box
    {
        private const int Gpio1 = 0x0002;   // reset, low holds the box in reset (GPIO_0 selects the bootloader)
        private const uint NoFile = 137;    // nothing committed / file for programming damaged
        private const uint Proceed = 224;   // read_flash: more chunks follow
        private const int ReadChunk = 256;

        public readonly string Port;
        public string LatchFile => Port + ".latch";
        public byte FwMajor, FwMinor;
        public uint Compatibility, HardwareId, IdDataVersion = 1;
        public string? ConnectedType;
        public readonly Dictionary<string, uint> Failures = new Dictionary<string, uint>();

        private int master, slave, watch = -1, openCount;
        private readonly byte[] openEvents = new byte[4096];
        private List<Target> targets = new List<Target> { new Target() };
        private bool committed;
        private readonly Dictionary<uint, byte> targetMemory = new Dictionary<uint, byte>();
        private readonly byte[] firmware = Enumerable.Repeat((byte)0xFF, 512 * 1024).ToArray();
        private int latch = 0xFFFF;
        private bool inReset;
        private LpcBootloader? bootloader;
        private readonly List<byte> line = new List<byte>();

        public Box(string port)
        {
            Port = port;
        }

        public void Run(int masterFd, int slaveFd, string slaveName, Func<bool> stopping, Action ready)
        {
            master = masterFd;
            slave = slaveFd;
            watch = Native.inotify_init1(Native.IN_NONBLOCK);
            if (watch >= 0 && Native.inotify_add_watch(watch, slaveName, Native.IN_OPEN | Native.IN_CLOSE) < 0)
            {
                watch = -1;
            }
            ready();
            var buffer = new byte[4096];
            while (!stopping())
            {
                CheckOpens();
                CheckLatch();
                var pollFd = new Native.PollFd { fd = master, events = Native.POLLIN };
                if (Native.poll(ref pollFd, 1, 20) <= 0)
                {
                    continue;
                }
                CheckOpens();
                CheckLatch();
                long count = (pollFd.revents & Native.POLLIN) != 0 ? (long)Native.read(master, buffer, buffer.Length) : -1;
                if (count <= 0)
                {
                    Thread.Sleep(20);
                    continue;
                }
                if (inReset)
                {
                    continue;
                }
                if (bootloader != null)
                {
                    var answer = bootloader.Receive(buffer.Take((int)count).ToArray());
                    if (answer != null && answer.Length > 0)
                    {
                        Send(answer);
                    }
                    continue;
                }
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] == '\n' && line.Count == 0)
                    {
                        // The tool's connection ping is an empty line; the box answers it with
                        // one, so the tool's read never waits past its ping timeout.
                        Send(new byte[] { (byte)'\r', (byte)'\n' });
                    }
                    else if (buffer[i] == '\n' || buffer[i] == '\r')
                    {
                        if (line.Count > 0)
                        {
                            Handle(Encoding.ASCII.GetString(line.ToArray()));
                            line.Clear();
                        }
                    }
                    else
                    {
                        line.Add(buffer[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Counts the tool's opens of the port. As on a serial port, what the box sends while the port
        /// is closed is lost, and so is what was still unread when it was closed or opened.
        /// </summary>
        private void CheckOpens()
        {
            long count;
            while (watch >= 0 && (count = (long)Native.read(watch, openEvents, openEvents.Length)) > 0)
            {
                for (int offset = 0; offset + 16 <= count; offset += 16 + BitConverter.ToInt32(openEvents, offset + 12))
                {
                    uint mask = BitConverter.ToUInt32(openEvents, offset + 4);
                    openCount += (mask & Native.IN_OPEN) != 0 ? 1 : (mask & Native.IN_CLOSE) != 0 ? -1 : 0;
                }
                Native.tcflush(slave, Native.TCIFLUSH);
            }
        }

        /// <summary>
        /// Follows the latch the CP210x stand-in keeps beside the link. While the reset pin is low the
        /// box is held in reset; when it is released the box starts again, in its bootloader when the
        /// pins select it, else in its firmware (with the firmware version it now holds).
        /// </summary>
        private void CheckLatch()
        {
            int value = 0xFFFF;
            try
            {
                if (File.Exists(LatchFile))
                {
                    value = int.Parse(File.ReadAllText(LatchFile).Trim(), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException)
            {
                return;
            }
            if (value == latch)
            {
                return;
            }
            bool released = (latch & Gpio1) == 0 && (value & Gpio1) != 0;
            latch = value;
            inReset = (value & Gpio1) == 0;
            if (!released)
            {
                return;
            }
            line.Clear();
            if (LpcBootloader.IsBootMode(value))
            {
                Console.WriteLine("Reset into the bootloader");
                bootloader = new LpcBootloader(firmware);
            }
            else
            {
                bootloader = null;
                Console.WriteLine($"Reset into firmware {Version}");
            }
        }

        /// <summary>The command line's version until the bootloader has written the firmware memory.</summary>
        private string Version => firmware.Any(b => b != 0xFF) ? $"{firmware[0x100]}.{firmware[0x101]}" : $"{FwMajor}.{FwMinor}";

        private void Send(byte[] data)
        {
            CheckOpens();
            if (watch >= 0 && openCount <= 0)
            {
                return;
            }
            int offset = 0;
            while (offset < data.Length)
            {
                var rest = data.Skip(offset).ToArray();
                long written = (long)Native.write(master, rest, rest.Length);
                if (written <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                offset += (int)written;
            }
        }

        private void Reply(string xml)
        {
            Send(Encoding.ASCII.GetBytes(xml + Crc(xml).ToString("X4", CultureInfo.InvariantCulture) + "\n\r"));
        }

        private void Result(string group, string resp, uint result, string attributes = "")
        {
            Console.WriteLine($"  {group} {resp}: result {result}");
            Reply($"<{group} resp='{resp}' result='{result}'{attributes} />");
        }

        private void Nack(int type)
        {
            Console.WriteLine($"  nack type {type}");
            Reply($"<IB resp='nack' type='{type}' />");
        }

        private void Ack(int total, int done)
        {
            Reply($"<IB resp='ack' time='10000' total='{total}' done='{done}' />");
        }

        /// <summary>Acks for steps 0..total: the first, the last and about one per tenth.</summary>
        private void Progress(int total, int done)
        {
            if (total > 0 && (done == 0 || done == total || done * 10 / total != (done - 1) * 10 / total))
            {
                Ack(total, done);
            }
        }

        internal static int Crc(string text)
        {
            int crc = 0xFFFF;
            foreach (char c in text)
            {
                crc ^= (byte)c;
                for (int n = 0; n < 8; n++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }

        private static string Attr(XElement element, string name)
        {
            return element.Attribute(name)?.Value ?? throw new FormatException("missing attribute " + name);
        }

        private static uint Hex(XElement element, string name)
        {
            return uint.Parse(Attr(element, name), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        private void Handle(string text)
        {
            var crcMatch = Regex.Match(text, ">([0-9A-Fa-f]{4})$");
            if (!crcMatch.Success)
            {
                Nack(1);    // INCORRECT_FORMAT
                return;
            }
            string body = text.Substring(0, text.Length - 4);
            if (Crc(body) != int.Parse(crcMatch.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            {
                Nack(2);    // INCORRECT_CRC
                return;
            }
            XElement command;
            try
            {
                command = XElement.Parse(body);
            }
            catch (XmlException)
            {
                Nack(1);
                return;
            }
            string group = command.Name.LocalName;
            string? name = command.Attribute("cmd")?.Value;
            if (name == null)
            {
                Nack(1);
                return;
            }
            Console.WriteLine($"{group} {name}");
            if (Failures.TryGetValue(group + "." + name, out uint code) || Failures.TryGetValue(name, out code))
            {
                Fail(group, name, code);
                return;
            }
            try
            {
                Execute(group, name, command);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Console.WriteLine("  " + ex.Message);
                Nack(5);    // WRONG_ATTRIBUTE
            }
        }

        /// <summary>A command told to fail answers its code, with the other attributes empty.</summary>
        private void Fail(string group, string name, uint code)
        {
            switch (name)
            {
                case "version":
                case "hispeed": Nack((int)code); break;
                case "get_hw_id": Result(group, name, code, " target='1' mmcu_sw_number='0' mmcu_sw_version_major='0' mmcu_sw_version_minor='0' id_data_version='0' hardware_id='0' serial_nunber='0' po_number='0'"); break;
                case "verify_type": Result(group, name, code, " expected_type='' connected_type='' id=''"); break;
                case "upload_flash": Result(group, "read_flash", code, " addr='0' len='0' data=''"); break;
                case "upload_instr": Result(group, name, code, " data=''"); break;
                case "check_commit": Result(group, name, code, " pageCount='0'"); break;
                default: Result(group, name, code, " addr='0'"); break;
            }
        }

        private List<byte[]> CommittedPages => targets.SelectMany(target => target.Pages.Values).ToList();

        private void Execute(string group, string name, XElement command)
        {
            switch (group + "." + name)
            {
                case "IB.version":
                    var version = Version.Split('.');
                    Reply($"<IB resp='version' major='{version[0]}' minor='{version[1]}' id='100' compability='{Compatibility}' fwmajor='{version[0]}' fwminor='{version[1]}' protmajor='1' protminor='0' />");
                    break;
                case "IB.hispeed":
                    // No answer is awaited; the link runs at 937500 baud from now on (a pty has no baud).
                    break;

                case "feLix.erase":
                    // Here the package erase finishes at once: the acks for step 0 and step 1 go
                    // out back to back and the stored targets are dropped in memory. Erasing real
                    // flash storage takes time, so a real box would spend time between those acks.
                    Ack(1, 0);
                    targets = new List<Target> { new Target() };
                    committed = false;
                    Ack(1, 1);
                    Result(group, name, 0);
                    break;
                case "feLix.download_instr":
                    targets.Last().Pages[uint.Parse(Attr(command, "page"), CultureInfo.InvariantCulture)] = Convert.FromBase64String(Attr(command, "data"));
                    Result(group, name, 0);
                    break;
                case "feLix.download_image":
                    targets.Last().Image.Add(new KeyValuePair<uint, byte[]>(Hex(command, "addr"), Convert.FromBase64String(Attr(command, "data"))));
                    Result(group, name, 0);
                    break;
                case "feLix.download_bootloader":
                    targets.Last().Bootloader.Add(new KeyValuePair<uint, byte[]>(Hex(command, "addr"), Convert.FromBase64String(Attr(command, "data"))));
                    Result(group, name, 0);
                    break;
                case "feLix.download_ext_flash":
                    targets.Last().ExtFlash.Add(new KeyValuePair<uint, byte[]>(Hex(command, "addr"), Convert.FromBase64String(Attr(command, "data"))));
                    Result(group, name, 0);
                    break;
                case "feLix.commit":
                    if (Attr(command, "more") == "yes")
                    {
                        targets.Add(new Target());
                        Result(group, name, 0);
                    }
                    else
                    {
                        committed = CommittedPages.Count > 0;
                        Result(group, name, committed ? 0 : NoFile);
                    }
                    break;
                case "feLix.check_commit":
                    Result(group, name, committed ? 0 : NoFile, $" pageCount='{(committed ? CommittedPages.Count : 0)}'");
                    break;
                case "feLix.upload_instr":
                    uint page = uint.Parse(Attr(command, "page"), CultureInfo.InvariantCulture);
                    var pages = CommittedPages;
                    if (!committed || page >= pages.Count)
                    {
                        Result(group, name, NoFile, " data=''");
                    }
                    else
                    {
                        Result(group, name, 0, $" data='{Convert.ToBase64String(pages[(int)page])}'");
                    }
                    break;

                case "Prog.get_hw_id":
                    Result(group, name, 0, $" target='1' mmcu_sw_number='0' mmcu_sw_version_major='0' mmcu_sw_version_minor='0' id_data_version='{IdDataVersion}' hardware_id='{HardwareId}' serial_nunber='1' po_number='0'");
                    break;
                case "Prog.verify_type":
                    var instructions = Instructions();
                    string expected = instructions?.Element("instr")?.Attribute("HWtype")?.Value ?? "";
                    string connected = ConnectedType ?? expected;
                    uint typeResult = instructions == null ? NoFile : expected == connected ? 0 : 0xC9u;
                    Result(group, name, typeResult, $" expected_type='{expected}' connected_type='{connected}' id='{HardwareId}'");
                    break;
                case "Prog.erase":
                    // This target erase also clears the simulated memory in one step and always
                    // reports addr 0. A real flash erase would take time.
                    Ack(1, 0);
                    targetMemory.Clear();
                    Ack(1, 1);
                    Result(group, name, 0, " addr='0'");
                    break;
                case "Prog.flash":
                    Flash(group, name);
                    break;
                case "Prog.compare_image":
                    CompareImage(group, name);
                    break;
                case "Prog.upload_flash":
                    UploadFlash(group, Hex(command, "addr"), Hex(command, "len"));
                    break;
                default:
                    Nack(3);    // UNKNOWN_COMMAND
                    break;
            }
        }

        /// <summary>The committed instruction pages as one document, each target an "instr" element.</summary>
        private XElement? Instructions()
        {
            if (!committed)
            {
                return null;
            }
            var text = Encoding.ASCII.GetString(CommittedPages.SelectMany(page => page).ToArray()).Replace("\0", "");
            try
            {
                return XElement.Parse("<root>" + text + "</root>");
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private byte ReadTarget(uint address)
        {
            return targetMemory.TryGetValue(address, out byte value) ? value : (byte)0xFF;
        }

        /// <summary>
        /// Each target's instructions run in turn: an erase clears the target memory but its preserved
        /// areas, then the image and bootloader blocks are written.
        /// </summary>
        private void Flash(string group, string name)
        {
            var instructions = Instructions();
            if (instructions == null)
            {
                Result(group, name, NoFile, " addr='0'");
                return;
            }
            var instrs = instructions.Elements("instr").ToList();
            int total = targets.Sum(target => target.TargetBlocks.Count()), done = 0;
            uint last = 0;
            Progress(total, 0);
            for (int i = 0; i < targets.Count; i++)
            {
                var instr = i < instrs.Count ? instrs[i] : null;
                if (instr?.Element("erase") != null)
                {
                    var preserved = instr.Elements("preserve")
                        .Select(area => new KeyValuePair<uint, uint>(Hex(area, "addr"), Hex(area, "len"))).ToList();
                    foreach (var address in targetMemory.Keys.ToList())
                    {
                        if (!preserved.Any(area => address >= area.Key && address - area.Key < area.Value))
                        {
                            targetMemory.Remove(address);
                        }
                    }
                }
                // Writing a block is only a copy into the in-memory map, so this progress goes out
                // as fast as the loop runs. Programming a real target takes time for each block.
                foreach (var block in targets[i].TargetBlocks)
                {
                    for (uint offset = 0; offset < block.Value.Length; offset++)
                    {
                        targetMemory[block.Key + offset] = block.Value[offset];
                    }
                    last = block.Key + (uint)block.Value.Length;
                    Progress(total, ++done);
                }
            }
            Result(group, name, 0, $" addr='{last:X}'");
        }

        private void CompareImage(string group, string name)
        {
            if (!committed)
            {
                Result(group, name, NoFile, " addr='0'");
                return;
            }
            foreach (var block in targets.SelectMany(target => target.TargetBlocks))
            {
                for (uint offset = 0; offset < block.Value.Length; offset++)
                {
                    if (ReadTarget(block.Key + offset) != block.Value[offset])
                    {
                        Result(group, name, 0xD5, $" addr='{block.Key + offset:X}'");
                        return;
                    }
                }
            }
            Result(group, name, 0, " addr='0'");
        }

        /// <summary>Answers with read_flash chunks; all but the last carry the proceed code.</summary>
        private void UploadFlash(string group, uint address, uint length)
        {
            uint offset = 0;
            do
            {
                int count = (int)Math.Min(ReadChunk, length - offset);
                var data = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    data[i] = ReadTarget(address + offset + (uint)i);
                }
                offset += (uint)count;
                Result(group, "read_flash", offset < length ? Proceed : 0,
                    $" addr='{address + offset - count:X}' len='{count:X}' data='{Convert.ToBase64String(data)}'");
            } while (offset < length);
        }
    }

    internal static class Native
    {
        public const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, TCIFLUSH = 0, IN_NONBLOCK = 0x800;
        public const uint IN_OPEN = 0x20, IN_CLOSE = 0x18;
        public const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        public struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] public static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] public static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int unlockpt(int fd);
        [DllImport("libc")] public static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int open(string path, int flags);
        [DllImport("libc")] public static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] public static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] public static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] public static extern int poll(ref PollFd fds, ulong count, int timeout);
        [DllImport("libc")] public static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] public static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] public static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] public static extern int tcflush(int fd, int queue);
        [DllImport("libc")] public static extern int inotify_init1(int flags);
        [DllImport("libc")] public static extern int inotify_add_watch(int fd, string path, uint mask);
    }
}
