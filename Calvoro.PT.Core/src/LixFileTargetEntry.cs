using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using static Calvoro.PT.Core.LixFile;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// One target of a .lix package: a zip entry holding an &lt;instr HWtype='X'&gt; element in the
    /// grammar FeLixInstrParser reads, plus what only the package needs:
    /// &lt;instr Ib30Comp='n' MinToolVersion='maj.min'&gt; attributes, &lt;hex file='entry'/&gt; naming the
    /// zip entry with the main image (.hex or .mot), &lt;confdata Vect='' Stat='' Ucfg1='' Ucfg2=''/&gt;
    /// and &lt;overwrite addr='hex' data='hex bytes' repeat='n'/&gt; records, which are written
    /// into the image when it is loaded.
    /// </summary>
    public class LixFileTargetEntry
    {
        private readonly string lixFileName_;
        private readonly XElement instr_;
        private readonly List<OverwriteRecord> overwriteRecords_ = new List<OverwriteRecord>();
        private List<KeyValuePair<string, string>> preservationAreas_;
        private LixConfData confData_;

        public string EntryName { get; }
        public string DeviceType { get; }
        public string FileDescription { get; set; }
        public string DevDescription { get; set; }
        /// <summary>The bootloader image's entry name, from &lt;bootloaderdesc txt&gt;.</summary>
        public string BootloaderFileName { get; }
        /// <summary>The bootloader description sent to the PB; CoreLogic sets it before FelixInstructions.</summary>
        public string BootloaderFileDescription { get; set; }
        /// <summary>The main image's entry name, from &lt;hex file&gt;.</summary>
        public string ImageFileName { get; }
        /// <summary>The external flash images' entry names, from every &lt;extflashdesc txt&gt;.</summary>
        public List<string> ExternalflashFileList { get; }
        /// <summary>The external flash description sent to the PB; CoreLogic sets it before FelixInstructions.</summary>
        public string ExternalflashFileName { get; set; }
        public uint? HwId { get; }
        public uint? HwDataVersion { get; }
        public uint? Ib30Comp { get; }
        public string MinToolVersion { get; }
        public IEnumerable<KeyValuePair<string, string>> PreservationInstructions { get; }
        public IEnumerable<KeyValuePair<string, string>> ReadInstructions { get; }
        /// <summary>The main image, with the overwrite records written into it.</summary>
        public BinaryDataContainer BinaryDataStorage { get; }

        public LixFileTargetEntry(ZipArchive zip, string lixFileName, string entryName, int guiVersionMajor, int guiVersionMinor)
        {
            lixFileName_ = lixFileName;
            EntryName = entryName;

            var entry = zip.Entries.First(e => e.Name == entryName);
            using (var reader = new StreamReader(entry.Open()))
            {
                instr_ = XDocument.Parse(reader.ReadToEnd()).Root.DescendantsAndSelf("instr").First();
            }

            MinToolVersion = instr_.Attribute("MinToolVersion")?.Value;
            if (MinToolVersion != null)
            {
                var parts = MinToolVersion.Split('.');
                var major = int.Parse(parts[0]);
                var minor = parts.Length > 1 ? int.Parse(parts[1]) : 0;
                if (guiVersionMajor < major || (guiVersionMajor == major && guiVersionMinor < minor))
                {
                    throw new LixFileVersionException($"This lix file needs tool version {major}.{minor} or newer, but this is version {guiVersionMajor}.{guiVersionMinor}. Please, update the tool.");
                }
            }

            DeviceType = instr_.Attribute("HWtype").Value;
            FileDescription = Text("filedesc", "txt");
            DevDescription = Text("devdesc", "txt");
            BootloaderFileName = Text("bootloaderdesc", "txt");
            ImageFileName = Text("hex", "file");
            ExternalflashFileList = instr_.Descendants("extflashdesc").Select(e => e.Attribute("txt").Value).ToList();
            HwId = uint.TryParse(Text("hardware", "id"), out var hwId) ? hwId : null;
            HwDataVersion = uint.TryParse(Text("hardware", "id_data_version"), out var hwDataVersion) ? hwDataVersion : null;
            Ib30Comp = uint.TryParse(instr_.Attribute("Ib30Comp")?.Value, out var ib30Comp) ? ib30Comp : null;
            PreservationInstructions = Areas("preserve");
            ReadInstructions = Areas("read");

            var conf = instr_.Descendants("confdata").FirstOrDefault();
            if (conf != null)
            {
                confData_ = new LixConfData
                {
                    Vect = conf.Attribute("Vect")?.Value,
                    Stat = conf.Attribute("Stat")?.Value,
                    Ucfg1 = conf.Attribute("Ucfg1")?.Value,
                    Ucfg2 = conf.Attribute("Ucfg2")?.Value
                };
            }

            foreach (var record in instr_.Descendants("overwrite"))
            {
                overwriteRecords_.Add(new OverwriteRecord
                {
                    Address = ulong.Parse(record.Attribute("addr").Value, NumberStyles.HexNumber),
                    Data = record.Attribute("data").Value,
                    Repeat = int.Parse(record.Attribute("repeat")?.Value ?? "1")
                });
            }

            BinaryDataStorage = ImageFileName == null ? new BinaryDataContainer() : LoadImage(zip, ImageFileName);
            foreach (var record in overwriteRecords_)
            {
                var data = Utils.GetBinaryData(record.Data).ToArray();
                for (var i = 0; i < record.Repeat; i++)
                {
                    BinaryDataStorage.AddRecord(data, record.Address + (ulong)(i * data.Length));
                }
            }
        }

        public LixConfData GetConfData() => confData_;

        public void SetConfData(LixConfData confData)
        {
            confData_ = confData;
        }

        public bool ContainsOverwriteInclRecords() => overwriteRecords_.Count > 0;

        public IEnumerable<OverwriteRecord> GetInclOverwriteRecords() => overwriteRecords_;

        /// <summary>
        /// Replaces the package's preservation areas in what FelixInstructions sends.
        /// </summary>
        public void SetPreservationAreas(List<KeyValuePair<string, string>> preservationAreas)
        {
            preservationAreas_ = preservationAreas;
        }

        /// <summary>
        /// Another image of the same package (bootloader, external flash), by its entry name.
        /// </summary>
        public BinaryDataContainer GetBinaryDataFromFile(string fileName)
        {
            using (var zip = ZipFile.OpenRead(lixFileName_))
            {
                return LoadImage(zip, fileName);
            }
        }

        /// <summary>
        /// The instruction text sent to the PB, in 256-byte pages, each Base64-encoded, the text
        /// ending in a zero byte: the box's grammar only (HWtype, filedesc, devdesc, bootloaderdesc
        /// and extflashdesc when that data is sent, hex, hardware, erase, one flash per contiguous
        /// image region, preserve, read, lin), plus confdata when configuration data is set.
        /// </summary>
        public IEnumerable<string> FelixInstructions(BinaryDataContainer bootloader, BinaryDataContainer extflash)
        {
            var instr = new XElement("instr", new XAttribute("HWtype", DeviceType));
            AddText(instr, "filedesc", "txt", FileDescription);
            AddText(instr, "devdesc", "txt", DevDescription);
            if (bootloader != null)
            {
                AddText(instr, "bootloaderdesc", "txt", BootloaderFileDescription);
            }
            if (extflash != null)
            {
                AddText(instr, "extflashdesc", "txt", ExternalflashFileName);
            }
            AddText(instr, "hex", "file", ImageFileName);
            if (HwId != null || HwDataVersion != null)
            {
                instr.Add(new XElement("hardware",
                    HwId == null ? null : new XAttribute("id", HwId),
                    HwDataVersion == null ? null : new XAttribute("id_data_version", HwDataVersion)));
            }
            instr.Add(new XElement("erase", new XAttribute("type", "all")));
            foreach (var flash in BinaryDataStorage.GetFlashInstructions())
            {
                instr.Add(new XElement("flash", new XAttribute("addr", flash.Address.ToString("X")), new XAttribute("len", flash.Length.ToString("X"))));
            }
            foreach (var area in preservationAreas_ ?? PreservationInstructions)
            {
                instr.Add(new XElement("preserve", new XAttribute("addr", area.Key), new XAttribute("len", area.Value)));
            }
            foreach (var area in ReadInstructions)
            {
                instr.Add(new XElement("read", new XAttribute("addr", area.Key), new XAttribute("len", area.Value)));
            }
            foreach (var lin in instr_.Descendants("lin"))
            {
                instr.Add(new XElement(lin));
            }
            if (confData_ != null)
            {
                instr.Add(new XElement("confdata",
                    new XAttribute("Vect", confData_.Vect ?? ""), new XAttribute("Stat", confData_.Stat ?? ""),
                    new XAttribute("Ucfg1", confData_.Ucfg1 ?? ""), new XAttribute("Ucfg2", confData_.Ucfg2 ?? "")));
            }

            var message = new List<byte>(Encoding.ASCII.GetBytes(instr.ToString(SaveOptions.DisableFormatting)));
            message.Add(0);

            const int pageSize = 256;
            for (var offset = 0; offset < message.Count; offset += pageSize)
            {
                yield return Convert.ToBase64String(message.GetRange(offset, Math.Min(pageSize, message.Count - offset)).ToArray());
            }
        }

        private string Text(string element, string attribute)
        {
            return instr_.Descendants(element).FirstOrDefault()?.Attribute(attribute)?.Value;
        }

        private IEnumerable<KeyValuePair<string, string>> Areas(string element)
        {
            return instr_.Descendants(element)
                .Select(e => new KeyValuePair<string, string>(e.Attribute("addr").Value, e.Attribute("len").Value))
                .ToList();
        }

        private static void AddText(XElement instr, string element, string attribute, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                instr.Add(new XElement(element, new XAttribute(attribute, value)));
            }
        }

        private static BinaryDataContainer LoadImage(ZipArchive zip, string fileName)
        {
            var entry = zip.GetEntry(fileName) ?? zip.Entries.FirstOrDefault(e => e.Name == fileName);
            if (entry == null)
            {
                throw new FileNotFoundException($"The lix file holds no entry \"{fileName}\"", fileName);
            }
            var data = new BinaryDataContainer();
            using (var reader = new StreamReader(entry.Open()))
            {
                ParserFactory.CreateParser(fileName).Parse(reader, data);
            }
            return data;
        }
    }
}
