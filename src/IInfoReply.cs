/*
 * Callback through which a session delivers information text to its caller.
 */
namespace Ixvera.IFace.Fmvli
{
    public interface IInfoReply
    {
        void ReportInfo(System.String info);

    }
}
