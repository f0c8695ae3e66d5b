/*
 * Entry contract: registering a client by name yields a server session.
 */
namespace Ixvera.IFace.Fmvli
{
    public interface IFmvl
    {
        IServerSession RegisterClient(System.String clientName);

    }
}
