/*
 * Default broker set, holding one stock InterfaceBroker for building every proxy and stub.
 */
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Fmvli
{
    public class InterfaceBrokers : IInterfaceBrokers
    {
        public InterfaceBrokers()
        {
            Fmvli = new InterfaceBroker();
        }

        public InterfaceBroker Fmvli { get; }
    }
}
