using System;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// The target's programming interface, written as the HWtype letter of an instruction set:
    /// number 0 is "A", 1 is "B", ... 25 is "Z" (e.g. 2 "C", 7 "H", 9 "J", 12 "M", 16 "Q").
    /// </summary>
    public class ProgrammingInterfaceType
    {
        public int Number { get; }
        public string Letter => ((char)('A' + Number)).ToString();

        private ProgrammingInterfaceType(int number)
        {
            Number = number;
        }

        public static ProgrammingInterfaceType GetProgInterfaceType(int type)
        {
            if (type < 0 || type > 25)
            {
                throw new ArgumentException($"Unknown programming interface type {type}");
            }
            return new ProgrammingInterfaceType(type);
        }

        public override string ToString() => Letter;
    }
}
