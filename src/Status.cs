/*
 * Result codes reported through IStatusReply; StatusMarshaller sends each as its int32 ordinal, so
 * member order is the wire format.
 */
namespace Ixvera.IFace.Fmvli
{
    public enum Status
    {
        Ok,
        NokConnectionError,
        NokCommandUnknown,
        NokTimeout,
        NokDataLengthError,
        NokEngineError,
        NokKeyNameUnknown,
        NokInternalError,
        NokNoSuchFile,
        NokOtherError,
        NokUnknownError
    }
}
