namespace Calvoro.PT.Core
{
    /// <summary>
    /// Options the program takes from its command line and the core reads.
    /// </summary>
    public static class CommandLineArgsManager
    {
        /// <summary>
        /// When set, the parsers do not check the record checksums of .hex and .mot images.
        /// </summary>
        public static bool DisableCRC { get; set; }
    }
}
