/*
 * Routed event data for saving flash contents to a file, plus a derived variant that also carries
 * the areas to read.
 */
using System.Collections.Generic;
using System.Windows;

namespace Calvoro.PT.GUI
{
    public class UploadFlashArgs : WorkspaceControlEventArgs
    {
        public string FileToSave { get; private set; }

        public UploadFlashArgs(RoutedEvent routedEvent, string port, string fileToSave)
            : base(routedEvent, port)
        {
            FileToSave = fileToSave;
        }

    }

    public class UploadFlashAreasArgs : UploadFlashArgs
    {
        /// <summary>
        /// Each area is one pair of ints; the caller's sequence is kept by reference, with no null
        /// check, and is not enumerated here.
        /// </summary>
        public IEnumerable<KeyValuePair<int, int>> ReadAreas { get; private set; }

        public UploadFlashAreasArgs(RoutedEvent routedEvent, string port, string fileToSave, IEnumerable<KeyValuePair<int, int>> areas)
            : base(routedEvent, port, fileToSave)
        {
            ReadAreas = areas;
        }
    }
}
