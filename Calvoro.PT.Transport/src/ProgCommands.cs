/*
 * Builds "Prog" command strings and parses the matching XML replies. Every parser reads the reply
 * as one element, requires its resp attribute to equal the command's name, and fills its out
 * values from named attributes. Status values such as result are decimal and pass through a 16-bit
 * conversion. Addresses, lengths and result2 are hexadecimal, which matches the X formatting that
 * upload_flash uses when sending them.
 */
using System;
using System.Xml.Linq;

namespace Calvoro.PT.Transport
{
    internal static class ProgCommands
    {
        private const string cmd = "Prog";

        // ===================== get_hw_id =====================

        public static void get_hw_id_ParseResponse(string input, out uint result, out uint target, out uint mmcu_sw_number, out uint mmcu_sw_version_major, out uint mmcu_sw_version_minor, out uint id_data_version, out uint hardware_id, out uint serial_nunber, out uint po_number)
        {
            var root = XElement.Parse(input);
            // Only resp is compared, not the element name. A missing attribute of any name makes
            // Attribute return null, so the Value read throws NullReferenceException.
            if (root.Attribute("resp").Value != "get_hw_id")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "get_hw_id"));
            }
            // result, target, id_data_version and serial_nunber go through ToUInt16, so decimal
            // values above 65535 throw OverflowException; the other fields accept the full 32-bit
            // range.
            result = Convert.ToUInt16(root.Attribute("result").Value);
            target = Convert.ToUInt16(root.Attribute("target").Value);
            mmcu_sw_number = Convert.ToUInt32(root.Attribute("mmcu_sw_number").Value);
            mmcu_sw_version_major = Convert.ToUInt32(root.Attribute("mmcu_sw_version_major").Value);
            mmcu_sw_version_minor = Convert.ToUInt32(root.Attribute("mmcu_sw_version_minor").Value);
            id_data_version = Convert.ToUInt16(root.Attribute("id_data_version").Value);
            hardware_id = Convert.ToUInt32(root.Attribute("hardware_id").Value);
            serial_nunber = Convert.ToUInt16(root.Attribute("serial_nunber").Value);
            po_number = Convert.ToUInt32(root.Attribute("po_number").Value);
        }


        // ===================== verify_type =====================

        public static void verify_type_ParseResponse(string input, out uint result, out string expected_type, out string connected_type, out string id)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "verify_type")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "verify_type"));
            }
            result = Convert.ToUInt16(root.Attribute("result").Value);
            // Strings come back with XML entities already decoded by XElement, and an empty
            // attribute gives an empty string.
            expected_type = root.Attribute("expected_type").Value;
            connected_type = root.Attribute("connected_type").Value;
            id = root.Attribute("id").Value;
        }


        // ===================== compare_image =====================

        public static void compare_image_ParseResponse(string input, out uint result, out int addr)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "compare_image")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "compare_image"));
            }
            result = Convert.ToUInt16(root.Attribute("result").Value);
            // Base-16 parse: addr='1F00' gives 7936, and an optional 0x prefix is accepted. Eight
            // digits with the top bit set, such as FFFFFFFF, give a negative int (-1).
            addr = Convert.ToInt32(root.Attribute("addr").Value, 16);
        }


        // ===================== erase =====================

        public static void erase_ParseResponse(string input, out uint result, out int addr)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "erase")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "erase"));
            }
            result = Convert.ToUInt16(root.Attribute("result").Value);
            // Same hexadecimal reading as compare_image.
            addr = Convert.ToInt32(root.Attribute("addr").Value, 16);
        }


        // ===================== read_flash =====================

        public static void read_flash_ParseResponse(string input, out uint result, out int addr, out int len, out string data)
        {
            var root = XElement.Parse(input);
            // A reply for another command, such as resp='flash', throws here with a message naming
            // read_flash.
            if (root.Attribute("resp").Value != "read_flash")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "read_flash"));
            }
            result = Convert.ToUInt16(root.Attribute("result").Value);
            addr = Convert.ToInt32(root.Attribute("addr").Value, 16);
            // len is hexadecimal too: len='100' gives 256.
            len = Convert.ToInt32(root.Attribute("len").Value, 16);
            // data is returned as the attribute text, with no further decoding of its content.
            data = root.Attribute("data").Value;
        }


        // ===================== flash =====================

        public static void flash_ParseResponse(string input, out uint result, out int addr)
        {
            var root = XElement.Parse(input);
            // The flash reply is read like the erase reply: decimal result, hexadecimal addr.
            if (root.Attribute("resp").Value != "flash")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "flash"));
            }
            result = Convert.ToUInt16(root.Attribute("result").Value);
            addr = Convert.ToInt32(root.Attribute("addr").Value, 16);
        }


        // ===================== run =====================

        public static void run_ParseResponse(string input, out uint result, out int result2)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "run")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "run"));
            }
            result = Convert.ToUInt16(root.Attribute("result").Value);
            // result2 is read as hexadecimal, unlike result, which is decimal.
            result2 = Convert.ToInt32(root.Attribute("result2").Value, 16);
        }


        public static string get_hw_id()
        {
            // Like the other parameterless builders, this yields a self-closing element such as
            // <Prog cmd='get_hw_id' />.
            return String.Format("<{0} cmd='{1}' />", cmd, "get_hw_id");
        }

        public static string verify_type()
        {
            return String.Format("<{0} cmd='{1}' />", cmd, "verify_type");
        }

        public static string compare_image()
        {
            return String.Format("<{0} cmd='{1}' />", cmd, "compare_image");
        }

        /// <summary>
        /// The erase request carries no address, although the addr in its reply is read back as
        /// hex.
        /// </summary>
        public static string erase()
        {
            return String.Format("<{0} cmd='{1}' />", cmd, "erase");
        }

        public static string flash()
        {
            return String.Format("<{0} cmd='{1}' />", cmd, "flash");
        }

        public static string upload_flash(int addr, int len)
        {
            // X writes upper-case hex with no prefix, so addr 4096 and len 256 become addr='1000'
            // len='100'. A negative int is written in two's complement, for example -1 as
            // FFFFFFFF.
            return String.Format("<{0} cmd='{1}' addr='{2:X}' len='{3:X}' />", cmd, "upload_flash", addr, len);
        }

        public static string run(uint resetTime, uint powerTime, uint pauseTime, uint repeats, uint startVoltage)
        {
            // All five values are written in decimal, unlike the hexadecimal addresses elsewhere
            // in this class.
            return String.Format("<{0} cmd='{1}' resetTime='{2}' powerTime='{3}' pauseTime='{4}' repeats='{5}' startVoltage='{6}' />", cmd, "run", resetTime, powerTime, pauseTime, repeats, startVoltage);
        }
    }
}
