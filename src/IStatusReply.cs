/*
 * Callback that receives a single Status value from a session operation.
 */
namespace Ixvera.IFace.Fmvli
{
    public interface IStatusReply
    {
        void ReportStatus(Status status);

    }
}
