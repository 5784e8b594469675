/*
 * Routed event data for a chosen image file, recording the file name and which tab raised the
 * selection.
 */
using System.Windows;

namespace Calvoro.PT.GUI
{
    public class ImageFileSelectedArgs : WorkspaceControlEventArgs
    {
        public string FileName { get; private set; }
        public bool IsFromExpertTab { get; private set; }
        public bool IsFromCloudTab { get; private set; }

        /// <summary>
        /// The two tab flags are independent, so both or neither may be true.
        /// </summary>
        public ImageFileSelectedArgs(RoutedEvent routedEvent, string port, string fileName, bool fromExpert, bool fromCloud)
               : base(routedEvent, port)
        {
            FileName = fileName;
            IsFromExpertTab = fromExpert;
            IsFromCloudTab = fromCloud;
        }

    }
}
