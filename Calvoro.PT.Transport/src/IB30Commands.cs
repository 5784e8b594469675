/*
 * Builds "IB" command strings and parses the device's XML replies into unsigned numbers. Each
 * parser loads the whole reply as one XML element, checks that its resp attribute names the
 * expected reply, and then reads named attributes as decimal integers.
 */
using System;
using System.Xml.Linq;

namespace Calvoro.PT.Transport
{
    internal static class IB30Commands
    {
        private const string cmd = "IB";

        // ===================== version =====================

        public static void version_ParseResponse(string input, out uint major, out uint minor, out uint id, out uint compability, out uint fwmajor, out uint fwminor, out uint protmajor, out uint protminor)
        {
            var root = XElement.Parse(input);
            // Only the resp attribute is checked, not the element name. A reply missing resp or
            // any later attribute makes Attribute return null, so reading Value throws
            // NullReferenceException.
            if (root.Attribute("resp").Value != "version")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "version"));
            }
            // Convert.ToUInt32 reads decimal text; a negative or non-numeric value throws.
            major = Convert.ToUInt32(root.Attribute("major").Value);
            minor = Convert.ToUInt32(root.Attribute("minor").Value);
            id = Convert.ToUInt32(root.Attribute("id").Value);
            compability = Convert.ToUInt32(root.Attribute("compability").Value);
            fwmajor = Convert.ToUInt32(root.Attribute("fwmajor").Value);
            fwminor = Convert.ToUInt32(root.Attribute("fwminor").Value);
            protmajor = Convert.ToUInt32(root.Attribute("protmajor").Value);
            protminor = Convert.ToUInt32(root.Attribute("protminor").Value);
        }


        // ===================== nack =====================

        public static void nack_ParseResponse(string input, out uint type)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "nack")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "nack"));
            }
            // This goes through a 16-bit conversion, so a type above 65535 throws
            // OverflowException even though the out value is uint.
            type = Convert.ToUInt16(root.Attribute("type").Value);
        }


        // ===================== ack =====================

        public static void ack_ParseResponse(string input, out uint time, out uint total, out uint done)
        {
            var root = XElement.Parse(input);
            if (root.Attribute("resp").Value != "ack")
            {
                throw new Exception(String.Format("Wrong response XML tag: {0} expected", "ack"));
            }
            time = Convert.ToUInt32(root.Attribute("time").Value);
            total = Convert.ToUInt32(root.Attribute("total").Value);
            done = Convert.ToUInt32(root.Attribute("done").Value);
        }


        public static string version()
        {
            // Produces exactly <IB cmd='version' />, with a single-quoted attribute and a
            // self-closing tag.
            return String.Format("<{0} cmd='{1}' />", cmd, "version");
        }

        public static string hispeed()
        {
            // Same shape, with cmd='hispeed'.
            return String.Format("<{0} cmd='{1}' />", cmd, "hispeed");
        }
    }
}
