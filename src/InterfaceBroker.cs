/*
 * Factory for every proxy and stub in this module, with a make-proxy, a make-stub and a
 * get-instance method for each of IFmvl, IStatusReply, IInfoReply and IServerSession. Marshallers
 * and the connector reach it through IInterfaceBrokers.Fmvli. Each method is virtual, so a
 * subclass can return its own proxies or stubs.
 */
using System;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Fmvli
{
    public class InterfaceBroker
    {

        /// <summary>
        /// Called through the factory lambda handed to GetOrCreateProxy, when a stub id needs a
        /// proxy on this connection.
        /// </summary>
        public virtual IProxy MakeFmvlProxy(Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new FmvlProxy(id, ch, brokers);
        }

        /// <summary>
        /// The stub wraps the given instance, and the id is what the other side will address.
        /// </summary>
        public virtual IStub MakeFmvlStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IFmvl instance)
        {
            return new FmvlStub(key, id, ch, brokers, instance);
        }

        public virtual IFmvl GetFmvlInstance(IStub stub)
        {
            // The stub must be an FmvlStub, such as MakeFmvlStub returns, so that the instance it
            // wraps can be read back.
            return (stub as FmvlStub).Instance;
        }

        public virtual IProxy MakeStatusReplyProxy(Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new StatusReplyProxy(id, ch, brokers);
        }

        public virtual IStub MakeStatusReplyStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IStatusReply instance)
        {
            return new StatusReplyStub(key, id, ch, brokers, instance);
        }

        public virtual IStatusReply GetStatusReplyInstance(IStub stub)
        {
            // Same rule as for IFmvl: the stub must be a StatusReplyStub.
            return (stub as StatusReplyStub).Instance;
        }

        public virtual IProxy MakeInfoReplyProxy(Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new InfoReplyProxy(id, ch, brokers);
        }

        public virtual IStub MakeInfoReplyStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IInfoReply instance)
        {
            return new InfoReplyStub(key, id, ch, brokers, instance);
        }

        public virtual IInfoReply GetInfoReplyInstance(IStub stub)
        {
            return (stub as InfoReplyStub).Instance;
        }

        public virtual IProxy MakeServerSessionProxy(Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new ServerSessionProxy(id, ch, brokers);
        }

        public virtual IStub MakeServerSessionStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance)
        {
            return new ServerSessionStub(key, id, ch, brokers, instance);
        }

        public virtual IServerSession GetServerSessionInstance(IStub stub)
        {
            // Same rule: the stub must be a ServerSessionStub.
            return (stub as ServerSessionStub).Instance;
        }

    }
}
