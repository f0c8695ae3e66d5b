/*
 * Connects a client to a server object implementing IFmvl and carries its calls across a
 * ConnectionHandler. On the server, FmvlConnector registers the instance with a factory that
 * builds an FmvlStub for each connection. On the client, Connect sends a connect request and gets
 * back a stub id, which FmvlMarshaller turns into an FmvlProxy. Each proxy method writes a header
 * of stub id, module id and function id, then its arguments, and waits for the reply. The stub's
 * Receive switches on the function id, calls the real instance and encodes the result. Proxies and
 * stubs both keep reference counts, and a proxy returns its whole count in one remove-ref message
 * when it is released or finalized.
 */
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Fmvli
{
    // Functions for clients to use for registration and connection

    public class FmvlConnector : Connector
    {
        /// <summary>
        /// Compared in Connect with the version string the server's stub returns, so it has to
        /// equal the stub's SERVER_VERSION or the assert there fails.
        /// </summary>
        private const string CLIENT_VERSION = "1.1.0";

        // Service

        public static void RegisterServer(IFmvl instance)
        {
            // Defaults to refusing remote connections and to a fresh default broker set, as the
            // other overloads without these arguments also do.
            RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
        }

        public static void RegisterServer(IFmvl instance, bool allowRemote)
        {
            RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
        }

        public static void RegisterServerUsingBrokers(IFmvl instance, IInterfaceBrokers brokers)
        {
            RegisterServerUsingBrokers(instance, false, brokers);
        }

        public static void RegisterServerUsingBrokers(IFmvl instance, bool allowRemote, IInterfaceBrokers brokers)
        {
            // Set on the shared connector before RegisterServerImpl runs; the literal is kept
            // exactly as it stands.
            sInstance.SetProtocolChksum("C5E82D1C1678E8C37B7F83B84DC48E7F");
            List<String> reqModules = new List<String>();
            // Connect lists the same module name, and proxies and stubs look up their module id by
            // this name.
            reqModules.Add("fmvli");
            // The lambda is the stub factory: it is handed a key, an id and a connection, and it
            // always wraps the one instance passed in here. It goes through the broker, so a
            // custom broker can supply its own stub.
            sInstance.RegisterServerImpl(Defines.ModuleName, allowRemote, typeof(IFmvl), instance, (key, id, ch) => brokers.Fmvli.MakeFmvlStub(key, id, ch, brokers, instance), reqModules);
        }

        public static void UnregisterServer()
        {
            // Undoes the registration made through RegisterServerUsingBrokers on the shared
            // connector.
            sInstance.UnregisterServerImpl();
        }

        // Client

        public static IFmvl Connect()
        {
            // A null host is passed on to ConnectImpl unchanged, and that call decides what it
            // selects.
            return ConnectUsingBrokers(null, new InterfaceBrokers());
        }

        public static IFmvl Connect(String host)
        {
            return ConnectUsingBrokers(host, new InterfaceBrokers());
        }

        public static IFmvl ConnectUsingBrokers(IInterfaceBrokers brokers)
        {
            return ConnectUsingBrokers(null, brokers);
        }

        public static IFmvl ConnectUsingBrokers(String host, IInterfaceBrokers brokers)
        {
            List<String> requiredModules = new List<String>();
            requiredModules.Add("fmvli");
            // Every proxy built from this connection shares the handler returned here.
            ConnectionHandler ch = sInstance.ConnectImpl(Defines.ModuleName, host, requiredModules);
            // Nine bytes: a four-byte stub id, one module byte and a four-byte function id, the
            // same header layout every proxy call writes.
            ByteStream toSend = ch.Allocate(9);
            // The connect request uses 0 for both the stub id and the module byte, because no stub
            // id is known yet.
            IntMarshaller.Encode(toSend.Writer, 0, ch);
            ByteMarshaller.Encode(toSend.Writer, 0, ch);
            IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.FMVL__CONNECT, ch);
            // The server's FMVL__CONNECT case replies with the server object's stub id followed by
            // its version string, and they are read back here in that order.
            ByteStream received = ch.Send(toSend, true);
            IFmvl ret = FmvlMarshaller.Decode(received.Reader, ch, brokers);
            String serverVer = StringMarshaller.Decode(received.Reader, ch);
            // The reply buffer is freed before the version check, so it is released whatever the
            // assert then does.
            ch.Free(received);
            Dus.Assert(serverVer == CLIENT_VERSION,"Server version differs from client version (" + serverVer + " != " + CLIENT_VERSION + ")");
            return ret;
        }

        public static void Disconnect(IFmvl connectorProxy)
        {
            // The argument must be an FmvlProxy, such as the one Connect returned, because its
            // handler is the connection that gets closed.
            sInstance.DisconnectImpl((connectorProxy as FmvlProxy).GetConnectionHandler());
        }

        /// <summary>
        /// A single connector shared by every static method here, so registration, connection and
        /// disconnection all act on the same state.
        /// </summary>
        private static FmvlConnector sInstance = new FmvlConnector();
    }

    // Marshalling

    public static class FmvlMarshaller
    {
        public static Int32 SizeOf(IFmvl value)
        {
            // A reference always travels as only its four-byte stub id, whatever the value.
            return sizeof(Int32);
        }

        /// <summary>
        /// A client can only pass back an IFmvl it got from the server, so it sends that proxy's
        /// stub id. The server sends a stub id for its own object, found or created through the
        /// broker.
        /// </summary>
        public static void Encode(System.IO.BinaryWriter toSend, IFmvl fmvl, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            Int32 stubId;
            if (!ch.IsServer)
            {
                var proxy = fmvl as IProxy;
                stubId = proxy.StubId;
            }
            else
            {
                var stub = ch.GetOrCreateStub(fmvl, typeof(IFmvl), (key, id, handler) => brokers.Fmvli.MakeFmvlStub(key, id, handler, brokers, fmvl));
                stubId = stub.Id;
            }
            toSend.Write(stubId);
        }

        /// <summary>
        /// Mirror of Encode. On the client the id becomes a proxy that GetOrCreateProxy shares for
        /// each stub id. On the server the id is looked up among existing stubs, and the local
        /// object they wrap is returned.
        /// </summary>
        public static IFmvl Decode(System.IO.BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IFmvl ret = null;
            Int32 stubId = data.ReadInt32();
            if (!ch.IsServer)
            {
                ret = ch.GetOrCreateProxy(stubId, (id, handler) => brokers.Fmvli.MakeFmvlProxy(id, handler, brokers)) as IFmvl;
            }
            else
            {
                IStub stub = ch.GetStub(stubId);
                ret = brokers.Fmvli.GetFmvlInstance(stub);
            }
            return ret;
        }
    }

    // Proxy

    internal class FmvlProxy : IFmvl, IProxy
    {
        /// <summary>
        /// The module id is looked up once by name and written into every message this proxy sends.
        /// </summary>
        internal FmvlProxy(Int32 stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("fmvli");
        }

        // object is about to be finalized
        ~FmvlProxy()
        {
            // Releases the server-side reference for a proxy that was dropped without calling
            // ReleaseReferences.
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch (System.Exception)
            {
                // Exceptions are ignored in destructors.
            }
        }

        /// <summary>
        /// mDisposed is set first so the finalizer will not release a second time. When still
        /// connected, the proxy sends FMVL__REMOVE_REF carrying its whole local count in 13 bytes,
        /// the 9-byte header plus a four-byte count. For example, after two IncreaseReferenceCount
        /// calls the count is 3, and the stub's count drops by 3. The proxy is removed from the
        /// handler even when the connection is gone.
        /// </summary>
        public void ReleaseReferences()
        {
            mDisposed = true;
            if(mConnectionHandler.IsConnected) 
            {
                ByteStream toSend = mConnectionHandler.Allocate(13);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.FMVL__REMOVE_REF, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                ByteStream received = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(received);
            }
            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            // Guarded by a lock on the proxy; the count starts at 1, so the first reference needs
            // no call.
            lock(this)
            {
                mReferenceCount += 1;
            }
        }

        public ConnectionHandler GetConnectionHandler()
        {
            return mConnectionHandler;
        }

        /// <summary>
        /// Sends the client name and blocks for the reply, which carries a server session reference
        /// that is decoded into a proxy on this connection.
        /// </summary>
        public IServerSession RegisterClient(System.String clientName)
        {
            // A 9-byte header plus the marshalled string.
            Int32 totalSize = 9;
            totalSize += StringMarshaller.SizeOf(clientName);

            ByteStream toSend = mConnectionHandler.Allocate(totalSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.FMVL_REGISTER_CLIENT, mConnectionHandler);
            StringMarshaller.Encode(toSend.Writer, clientName, mConnectionHandler);

            ByteStream received = mConnectionHandler.Send(toSend, true);
            Dus.Assert(received != null, "The connection was lost unexpectedly during method call but 'Fmvl.RegisterClient' has a return value or out params!");
            IServerSession ret = ServerSessionMarshaller.Decode(received.Reader, mConnectionHandler, mBrokers);
            mConnectionHandler.Free(received);
            // Keeps the proxy reachable until the reply is handled, so the finalizer cannot
            // release the server reference while the call is in flight.
            GC.KeepAlive(this);
            return ret;
        }

        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        public Int32 StubId { get; }
        private Int32 mReferenceCount = 1;
        private Byte mModuleId;
    }

    // Stub

    internal class FmvlStub : IStub
    {
        /// <summary>
        /// Wraps one server object for one connection; Id is the number that proxies use to address
        /// it.
        /// </summary>
        internal FmvlStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IFmvl instance)
        {
            mModuleId = ch.GetModuleId("fmvli");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;
        }

        internal IFmvl Instance { get; }

        public Int32 Id { get; }
        public Object Key { get; }

        public bool LogCall(Int32 methodId)
        {
            // Every call is reported as loggable, whatever the method id.
            return true;
        }

        /// <summary>
        /// The stream arrives positioned after the stub id. The module byte is read and skipped,
        /// and the function id then picks the case. Each case frees the request buffer once its
        /// arguments are read and returns a newly allocated reply, which is empty when there is
        /// nothing to send back.
        /// </summary>
        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream ret = null;
            ByteMarshaller.Decode(data.Reader, ch);
            Int32 methodId = IntMarshaller.Decode(data.Reader, ch);

            FunctionID method = (FunctionID)methodId;
            switch(method)
            {
                case FunctionID.FMVL__CONNECT:
                {
                    // Reply size is four bytes for the server object's stub id plus the version
                    // string.
                    Int32 totalSize = 0;
                    totalSize += FmvlMarshaller.SizeOf(Instance);
                    totalSize += StringMarshaller.SizeOf(SERVER_VERSION);
                    ret = ch.Allocate(totalSize);
                    ch.Free(data);

                    FmvlMarshaller.Encode(ret.Writer, Instance, ch, mBrokers);
                    StringMarshaller.Encode(ret.Writer,SERVER_VERSION, ch);
                    break;
                }
                case FunctionID.FMVL__REMOVE_REF:
                {
                    // Paired with FmvlProxy.ReleaseReferences, where the amount is the proxy's
                    // whole count.
                    Int32 amount = IntMarshaller.Decode(data.Reader, ch);
                    DecreaseReferenceCountLocked(amount);
                    ret = ch.Allocate(0);
                    ch.Free(data);
                    break;
                }
                case FunctionID.FMVL_REGISTER_CLIENT:
                {
                    String clientName = StringMarshaller.Decode(data.Reader, ch);
                    // The request is freed before the server object is called, and the session it
                    // returns is encoded as a stub id.
                    ch.Free(data);

                    IServerSession result = Instance.RegisterClient(clientName);

                    Int32 totalSize = 0;
                    totalSize += ServerSessionMarshaller.SizeOf(result);

                    ret = ch.Allocate(totalSize);
                    ServerSessionMarshaller.Encode(ret.Writer, result, ch, mBrokers);

                    break;
                }
                default:
                    // An unknown function id is reported through Dus.Fatal, and ret stays null.
                    Dus.Fatal("Unsupported method: " + methodId);
                    break;
            }
            return ret;
        }

        public void IncreaseReferenceCount()
        {
            // Starts at 1, and each call adds one.
            ++mReferenceCount;
        }

        /// <summary>
        /// Returns the remaining count, so 3 minus an amount of 3 leaves 0; a count below 0 trips
        /// the assert.
        /// </summary>
        public Int32 DecreaseReferenceCount(Int32 amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0,"Negative reference count");
            return mReferenceCount;
        }

        private void DecreaseReferenceCountLocked(Int32 amount)
        {
            // Goes through the connection instead of calling DecreaseReferenceCount directly,
            // passing the interface type along with the stub.
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IFmvl));
        }

        /// <summary>
        /// Must equal the client's CLIENT_VERSION, or the assert in Connect fails.
        /// </summary>
        private const string SERVER_VERSION = "1.1.0";
        private Int32 mReferenceCount = 1;
        private readonly Byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
    }
}
