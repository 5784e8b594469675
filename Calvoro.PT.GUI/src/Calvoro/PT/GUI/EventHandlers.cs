/*
 * Declares the delegate types for the GUI's events, each receiving the raising object and one
 * argument object. Six of the thirteen (workspace started, close session, compare image, verify
 * type, program device and erase) share WorkspaceControlEventArgs, so the argument type alone
 * cannot tell those workspace actions apart; only the event a handler is attached to does. The
 * other seven each take their own argument type.
 */
namespace Calvoro.PT.GUI
{
    public delegate void ConnectionEventHandler(object sender, ConnectionEventArgs e);
    public delegate void DeviceListUpdatedEventHandler(object sender, DeviceListUpdatedEventArgs e);
    public delegate void UploadFlashEventHandler(object sender, UploadFlashAreasArgs args);
    public delegate void ReadHwIdEventHandler(object sender, HwIdLookupEventArgs args);
    public delegate void ImageFileSelectedEventHandler(object sender, ImageFileSelectedArgs args);
    /// <summary>
    /// This is the first of the six delegates that take WorkspaceControlEventArgs.
    /// </summary>
    public delegate void WorkspaceStartedEventHandler(object sender, WorkspaceControlEventArgs args);
    public delegate void DownloadLixFileEventHandler(object sender, DownloadLixFileEventArgs args);
    public delegate void DownloadFirmwareEventHandler(object sender, DownloadFirmwareEventArgs args);
    public delegate void CloseSessionEventHandler(object sender, WorkspaceControlEventArgs args);
    public delegate void CompareImageEventHandler(object sender, WorkspaceControlEventArgs args);
    public delegate void VerifyTypeEventHandler(object sender, WorkspaceControlEventArgs args);
    public delegate void ProgramDeviceEventHandler(object sender, WorkspaceControlEventArgs args);
    public delegate void EraseEventHandler(object sender, WorkspaceControlEventArgs args);
}
