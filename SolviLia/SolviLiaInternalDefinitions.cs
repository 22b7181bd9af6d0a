/*
 * Shared enums and delegate signatures for reader communication: internal failure kinds, callbacks
 * carrying tag byte arrays or tag error codes, the protocol byte and CRC seed choices.
 */
using System.Collections.Generic;
namespace SolviLia
{
    internal enum VelvivelExceptions
    {
        StartFailed = 0,
        /// <summary>
        /// Implicitly numbered from StartFailed = 0, so InvalidParameters is 7; inserting a member
        /// renumbers those below it.
        /// </summary>
        NotConnected,
        Busy,
        AlreadyConnected,
        StopFailed,
        NoResponse,
        ErrorResponse,
        InvalidParameters
    }

    internal delegate void VelvivelCommunicationDataEventHandler(VelvivelCommunicator obj, object data);
    internal delegate void VelvivelCommunicationEventHandler(VelvivelCommunicator obj);
    public delegate void TagDataEventHandler(object obj, List<byte[]> tagData, bool isUID);

    public enum Protocols : byte
    {
        ISO15693 = 0x01
    }

    public enum TagErrorCodes
    {
        CommandNotSupport = 0x01,
        /// <summary>
        /// Implicitly 0x02, and the next member 0x03, following CommandNotSupport.
        /// </summary>
        CommandFormatError,
        CommandOptionNotSupport,
        ReadCommandUnreachable = 0x1011,
        UnknownError = 0x0F,
        UnableReadSpecifiedBlock = 0x10,
    }

    public delegate void TagErrorEventHandler(object obj, TagErrorCodes? code, bool isUID);
    public delegate void VelvivelWrapperStateChangedEventHandler(object obj);

    internal enum InitialCrcValue
    {
        Zeros = 0x0000,
        NonZero1 = 0xffff,
        NonZero2 = 0x1D0F
    }



}
