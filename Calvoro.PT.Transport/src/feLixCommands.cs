/*
 * Builds "feLix" command strings and parses their XML replies. Each parser reads the reply as one
 * element, checks that resp names the expected command, and converts result into a uint with a
 * 16-bit decimal conversion. The upload replies also return the data attribute text, and
 * check_commit also returns a page count. Builders write page numbers in decimal and addresses in
 * upper-case hex, and insert data and more strings into the attributes as given.
 */
using System;
using System.Xml.Linq;

namespace Calvoro.PT.Transport
{
    internal static class feLixCommands
    {
        private const string cmd = "feLix";

        // ===================== erase =====================

        public static void erase_ParseResponse(string input, out uint result)
        {
            var root = XElement.Parse(input);
            // The resp value "erase" is the same one ProgCommands.erase_ParseResponse expects, but
            // this parser reads only result; extra attributes such as addr are ignored.
            if (root.Attribute("resp").Value != "erase")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "erase"));
            }
            // A result above 65535 throws OverflowException, and a missing result attribute throws
            // NullReferenceException.
            result = Convert.ToUInt16(root.Attribute("result").Value);
        }

        // ===================== download_instr =====================

        public static void download_instr_ParseResponse(string input, out uint result)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "download_instr")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "download_instr"));
            }
            // Same check and conversion as erase; only the expected resp value differs.
            result = Convert.ToUInt16(root.Attribute("result").Value);
        }


        // ===================== download_image =====================

        public static void download_image_ParseResponse(string input, out uint result)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "download_image")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "download_image"));
            }
            // The reply shape matches download_instr: only result is read.
            result = Convert.ToUInt16(root.Attribute("result").Value);
        }


        // ===================== download_bootloader =====================

        public static void download_bootloader_ParseResponse(string input, out uint result)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "download_bootloader")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "download_bootloader"));
            }
            // download_bootloader's reply is read like download_image's: resp check, then result.
            result = Convert.ToUInt16(root.Attribute("result").Value);
        }


        // ===================== download_ext_flash =====================

        public static void download_ext_flash_ParseResponse(string input, out uint result)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "download_ext_flash")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "download_ext_flash"));
            }
            // Only result is returned; no address is read from this reply.
            result = Convert.ToUInt16(root.Attribute("result").Value);
        }


        // ===================== commit =====================

        public static void commit_ParseResponse(string input, out uint result)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "commit")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "commit"));
            }
            // The commit reply yields only result, whatever more value was sent.
            result = Convert.ToUInt16(root.Attribute("result").Value);
        }


        // ===================== upload_instr =====================

        public static void upload_instr_ParseResponse(string input, out uint result, out string data)
        {
            // The input must be the element alone. Any trailing text after the closing '>', such
            // as a checksum suffix, makes XElement.Parse throw XmlException.
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "upload_instr")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "upload_instr"));
            }
            result = Convert.ToUInt16(root.Attribute("result").Value);
            // data is the attribute's text after XML entity decoding; no hex or other decoding is
            // applied.
            data = root.Attribute("data").Value;
        }


        // ===================== upload_ext_flash =====================

        public static void upload_ext_flash_ParseResponse(string input, out uint result, out string data)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "upload_ext_flash")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "upload_ext_flash"));
            }
            result = Convert.ToUInt16(root.Attribute("result").Value);
            // Same as upload_instr: result plus the data text.
            data = root.Attribute("data").Value;
        }


        // ===================== check_commit =====================

        public static void check_commit_ParseResponse(string input, out uint result, out uint pageCount)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "check_commit")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "check_commit"));
            }
            result = Convert.ToUInt16(root.Attribute("result").Value);
            // pageCount also goes through ToUInt16, which limits it to 0 to 65535.
            pageCount = Convert.ToUInt16(root.Attribute("pageCount").Value);
        }


        // ===================== binary_mode =====================

        public static void binary_mode_ParseResponse(string input, out uint result)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "binary_mode")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "binary_mode"));
            }
            // binary_mode's reply is read for result only.
            result = Convert.ToUInt16(root.Attribute("result").Value);
        }


        public static string erase()
        {
            return String.Format("<{0} cmd='{1}' />", cmd, "erase");
        }

        public static string download_instr(uint page, string data)
        {
            // page is written in decimal, so page 12 gives page='12', while data goes between the
            // single quotes as given.
            return String.Format("<{0} cmd='{1}' page='{2}' data='{3}' />", cmd, "download_instr", page, data);
        }

        public static string download_image(int addr, string data)
        {
            // addr uses {2:X}, so addr 32768 is sent as addr='8000', without a prefix.
            return String.Format("<{0} cmd='{1}' addr='{2:X}' data='{3}' />", cmd, "download_image", addr, data);
        }

        public static string download_bootloader(int addr, string data)
        {
            // Same layout as download_image, with cmd='download_bootloader'.
            return String.Format("<{0} cmd='{1}' addr='{2:X}' data='{3}' />", cmd, "download_bootloader", addr, data);
        }

        public static string download_ext_flash(int addr, string data)
        {
            // Same layout again, with cmd='download_ext_flash'.
            return String.Format("<{0} cmd='{1}' addr='{2:X}' data='{3}' />", cmd, "download_ext_flash", addr, data);
        }

        public static string commit(string more)
        {
            // more is taken as a string and inserted as given; this class does not restrict its
            // value.
            return String.Format("<{0} cmd='{1}' more='{2}' />", cmd, "commit", more);
        }

        public static string upload_instr(uint page)
        {
            // Unlike upload_ext_flash, this addresses by decimal page number rather than by hex
            // address.
            return String.Format("<{0} cmd='{1}' page='{2}' />", cmd, "upload_instr", page);
        }

        public static string upload_ext_flash(int addr)
        {
            // Hex address, so 4096 becomes addr='1000'.
            return String.Format("<{0} cmd='{1}' addr='{2:X}' />", cmd, "upload_ext_flash", addr);
        }

        public static string check_commit()
        {
            // Parameterless: yields <feLix cmd='check_commit' />.
            return String.Format("<{0} cmd='{1}' />", cmd, "check_commit");
        }

        public static string binary_mode()
        {
            return String.Format("<{0} cmd='{1}' />", cmd, "binary_mode");
        }
    }
}
