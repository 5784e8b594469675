/*
 * Parses an XML fragment and turns each "instr" element into a LixSettingsEntry, collected in
 * Entries. The constructor parses the text, then points m_felixInstrPart at each instr element in
 * turn, so the private getters (hardware type, descriptions, image file, preserve and read areas)
 * read from the element currently being converted. HardwareId and HardwareDataVersion search under
 * the same field, so inside the loop they see the current instr element, and after construction
 * they see the last one, or the root if there was none.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace Calvoro.PT.Core
{
    public class FeLixInstrParser
    {
        /// <summary>
        /// Holds the parsed root at first, then each instr element in turn; every getter reads
        /// whichever element it holds at the moment of the call.
        /// </summary>
        private XElement m_felixInstrPart;
        public ObservableCollection<ILixSettingsEntry> Entries;

        public string HardwareId
        {
            get
            {
                // Descendants matches hardware elements at any depth and the first one wins; a
                // missing id attribute yields null through the ?. operator.
                var hardwareNode = m_felixInstrPart.Descendants("hardware");
                if (hardwareNode.Count() > 0)
                {
                    return hardwareNode.First().Attribute("id")?.Value;
                }
                else
                {
                    return null;
                }

            }
        }

        public string HardwareDataVersion
        {
            get
            {
                var hardwareNode = m_felixInstrPart.Descendants("hardware");
                if (hardwareNode.Count() > 0)
                {
                    return hardwareNode.First().Attribute("id_data_version")?.Value;
                }
                else
                {
                    return null;
                }
            }
        }
        public FeLixInstrParser(string instrPart) 
        {
            // Malformed text makes XElement.Parse throw, so no entries are built.
            m_felixInstrPart = XElement.Parse(instrPart);

            Entries = new ObservableCollection<ILixSettingsEntry>();

            // The sequence is bound to the root element here, so reassigning m_felixInstrPart
            // inside the loop does not change which elements are visited.
            var instrNodes = m_felixInstrPart.Descendants("instr");
         
            foreach (var node in instrNodes)
            {
                // Repoints the getters at this instr element before they are read for the new
                // entry.
                m_felixInstrPart = node;
                var newEntry = new LixSettingsEntry()
                {
                    ExternalFlashInfo = ExtFileDesc,
                    IsExternalFileSelectable = false,
                    IsPreservationEnabled = true,
                };

                newEntry.ExternalFileNames.Add(ExtFileDesc);

                // A missing or non-numeric hardware id or data version fails TryParse and is
                // passed as null; for example an id of "12" is passed as 12.
                newEntry.UpdateLixFileInfo(
                    HWType,
                    FileDesc,
                    DevDesc,
                    BootloaderDesc,
                    ImageFileName,
                    uint.TryParse(HardwareId, out var hwIdValue) ? hwIdValue : null,
                    uint.TryParse(HardwareDataVersion, out var hwDataVerValue) ? hwDataVerValue : null);

                newEntry.PreservationEnabled(true);
                newEntry.IsExternalFileSelectable = false;

                //Add preserved areas
                foreach (var areaInfo in PreservationAreas)
                {
                    // Each preserve element's addr and len strings are handed on as text, without
                    // parsing.
                    newEntry.AddPreservationBlock(areaInfo.Key, areaInfo.Value);
                }

                //Add read areas
                foreach (var areaInfo in ReadAreas)
                {
                    // Read areas go straight into the entry's list as addr and len string pairs,
                    // in document order.
                    newEntry.ReadAreas.Add(new KeyValuePair<string, string>(areaInfo.Key, areaInfo.Value));
                }

                Entries.Add(newEntry);
            }
        }

        private string HWType
        {
            get
            {
                // The HWtype attribute is read with .Value directly, so an instr element without
                // it throws and ends the constructor.
                return m_felixInstrPart.Attribute("HWtype").Value;
            }
        }

        private string FileDesc
        {
            get 
            {
                var fileDescNode = m_felixInstrPart.Descendants("filedesc");
                if (fileDescNode.Count() > 0)
                {
                    // Only the first filedesc is used; if it has no txt attribute, the .Value
                    // access throws.
                    return fileDescNode.First().Attribute("txt").Value;
                }

                return null;
            }
        }

        private string DevDesc
        {
            get
            {
                var devDescNode = m_felixInstrPart.Descendants("devdesc");
                if (devDescNode.Count() > 0)
                {
                    return devDescNode.First().Attribute("txt").Value;
                }

                return null;
            }
        }

        private string BootloaderDesc
        {
            get
            {
                var bootdescNode = m_felixInstrPart.Descendants("bootloaderdesc");
                if (bootdescNode.Count() > 0)
                {
                    return bootdescNode.First().Attribute("txt").Value;
                }

                return null;
            }
        }

        private string ExtFileDesc
        {
            get
            {
                var extFileNode = m_felixInstrPart.Descendants("extflashdesc");
                if (extFileNode.Count() > 0)
                {
                    return extFileNode.First().Attribute("txt").Value;
                }

                return null;
            }
        }

        private string ImageFileName
        {
            get
            {
                // Only hardware type "J" takes a file name, from the first hex element's file
                // attribute; every other type gets null.
                if (HWType == "J")
                {
                    var fileNameNode = m_felixInstrPart.Descendants("hex");
                    if (fileNameNode.Count() > 0)
                    {
                        return fileNameNode.First().Attribute("file").Value;
                    }
                    return null;
                }

                return null;
            }
        }

        private IEnumerable<KeyValuePair<string, string>> PreservationAreas
        {
            get
            {
                // The query is lazy and runs again on each enumeration; an element without addr or
                // len throws when reached.
                return m_felixInstrPart.Descendants("preserve")
                    .Select(preserve_node => new KeyValuePair<string, string>(preserve_node.Attribute("addr").Value, preserve_node.Attribute("len").Value));
            }
        }

        private IEnumerable<KeyValuePair<string, string>> ReadAreas
        {
            get
            {
                return m_felixInstrPart.Descendants("read")
                         .Select(read_node => new KeyValuePair<string, string>(read_node.Attribute("addr").Value, read_node.Attribute("len").Value));
            }
        }
    }
}
