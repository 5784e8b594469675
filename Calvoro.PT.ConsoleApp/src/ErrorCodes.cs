/*
 * Byte-sized exit codes for a console run, numbered upward from 101: each member is one above the
 * previous, so InvalidLixArg is 102 and ErrorErasingPb is 116.
 */
namespace Calvoro.PT.ConsoleApp
{
    enum ErrorCodes : byte
    {
        NoLixArg = 101,
        InvalidLixArg,
        LixFileNotFound,
        SpecifiedPortIsNotAvailable,
        MultiplePortAvailableNoPortArg,
        ErrorLodingLixFromFile,
        ErrorWhileReadingPB,
        ErrorLoadLixToPB,
        ErrorProgrammingDevice,
        PBNotConnected,
        UnknownError,
        CloudFunctionCodeIsNotSpecified,
        LixFileWasNotFoundInCloud,
        PbVersionCheckInvalidArgs,
        ErrorLoadingFirmwareToPB,
        ErrorErasingPb
    }
}
