/*
 * Converts IServerSession references to and from a 4-byte stub id. The server side maps real
 * sessions to stubs, and the client side maps ids to proxies.
 */
using System;

namespace Ixvera.IFace.Fmvli
{
    /// <summary>
    /// This class describes marshalling for values of IServerSession type.
    /// </summary>
    public static class ServerSessionMarshaller
    {
        /// <summary>
        /// Always 4, the single Int32 stub id that Encode writes and Decode reads.
        /// </summary>
        public static int SizeOf(IServerSession value)
        {
            return 4; // int
        }

        public static void Encode(System.IO.BinaryWriter toSend, IServerSession serverSession, global::Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // On the server, the stub for this session is reused or created through the broker,
            // and its id is sent.
            if (ch.IsServer)
            {
                global::Ixvera.Proglibs.Ipc2.IStub stub = ch.GetOrCreateStub(serverSession, typeof(IServerSession), (key, id, handler) => brokers.Fmvli.MakeServerSessionStub(key, id, handler, brokers, serverSession));
                toSend.Write(stub.Id);
            }
            else
            {
                // On the client, only a proxy can be sent; any other object leaves proxy null, and
                // reading StubId then throws.
                global::Ixvera.Proglibs.Ipc2.IProxy proxy = serverSession as global::Ixvera.Proglibs.Ipc2.IProxy;
                toSend.Write(proxy.StubId);
            }
        }

        public static IServerSession Decode(System.IO.BinaryReader data, global::Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IServerSession result = null;

            System.Int32 stubId = data.ReadInt32();

            if (ch.IsServer)
            {
                global::Ixvera.Proglibs.Ipc2.IStub stub = ch.GetStub(stubId);

                result = brokers.Fmvli.GetServerSessionInstance(stub);
            }
            else
            {
                // Reuses the proxy for this id or creates a new one through the broker.
                result = ch.GetOrCreateProxy(stubId, (id, handler) => brokers.Fmvli.MakeServerSessionProxy(id, handler, brokers)) as IServerSession;
            }

            return result;
        }
    }
}
