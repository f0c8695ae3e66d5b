/*
 * Carries IInfoReply calls in the opposite direction to IFmvl: the object lives on the client, and
 * the server calls it. InfoReplyMarshaller therefore creates a stub when a client encodes a
 * reference, and a proxy when the server decodes one. InfoReplyProxy sends ReportInfo as a header
 * plus a string and waits for an empty reply. InfoReplyStub decodes that string and calls the
 * client's object. Reference counts work as they do for IFmvl, with the proxy returning its count
 * in one INFOREPLY__REMOVE_REF message.
 */
using System;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Fmvli
{
    // Marshalling

    public static class InfoReplyMarshaller
    {
        public static Int32 SizeOf(IInfoReply value)
        {
            // Always four bytes, the stub id.
            return sizeof(Int32);
        }

        /// <summary>
        /// On the server the value must be a proxy obtained from a client, so its stub id is sent
        /// back. On the client, a stub for the local object is found or made through the broker.
        /// </summary>
        public static void Encode(System.IO.BinaryWriter toSend, IInfoReply infoReply, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            Int32 stubId;
            if (ch.IsServer)
            {
                var proxy = infoReply as IProxy;
                stubId = proxy.StubId;
            }
            else
            {
                var stub = ch.GetOrCreateStub(infoReply, typeof(IInfoReply), (key, id, handler) => brokers.Fmvli.MakeInfoReplyStub(key, id, handler, brokers, infoReply));
                stubId = stub.Id;
            }
            toSend.Write(stubId);
        }

        /// <summary>
        /// Mirror of Encode. The server gets a proxy shared for each stub id, and the client gets
        /// back its own object from the stub.
        /// </summary>
        public static IInfoReply Decode(System.IO.BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IInfoReply ret = null;
            Int32 stubId = data.ReadInt32();
            if (ch.IsServer)
            {
                ret = ch.GetOrCreateProxy(stubId, (id, handler) => brokers.Fmvli.MakeInfoReplyProxy(id, handler, brokers)) as IInfoReply;
            }
            else
            {
                IStub stub = ch.GetStub(stubId);
                ret = brokers.Fmvli.GetInfoReplyInstance(stub);
            }
            return ret;
        }
    }

    // Proxy

    internal class InfoReplyProxy : IInfoReply, IProxy
    {
        internal InfoReplyProxy(Int32 stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            // The module id is looked up once by name and written into every message header this
            // proxy sends.
            mModuleId = mConnectionHandler.GetModuleId("fmvli");
        }

        // object is about to be finalized
        ~InfoReplyProxy()
        {
            try
            {
                // Releases the client's reference when the proxy is collected without an explicit
                // release.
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
        /// mDisposed is set first so finalization will not repeat this. When connected, 13 bytes go
        /// out: the 9-byte header and the whole local count, so one message undoes every counted
        /// reference. The proxy is removed from the handler either way.
        /// </summary>
        public void ReleaseReferences()
        {
            mDisposed = true;
            if(mConnectionHandler.IsConnected) 
            {
                ByteStream toSend = mConnectionHandler.Allocate(13);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.INFOREPLY__REMOVE_REF, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                ByteStream received = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(received);
            }
            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            // Guarded by a lock on the proxy; counting starts at 1.
            lock(this)
            {
                mReferenceCount += 1;
            }
        }

        /// <summary>
        /// The reply carries no data, yet the call still blocks on Send until the client answers.
        /// </summary>
        public void ReportInfo(System.String info)
        {
            // A 9-byte header plus the marshalled string.
            Int32 totalSize = 9;
            totalSize += StringMarshaller.SizeOf(info);

            ByteStream toSend = mConnectionHandler.Allocate(totalSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.INFOREPLY_REPORT_INFO, mConnectionHandler);
            StringMarshaller.Encode(toSend.Writer, info, mConnectionHandler);

            ByteStream received = mConnectionHandler.Send(toSend, true);
            mConnectionHandler.Free(received);
            // Keeps the proxy alive until the reply is freed, so the finalizer cannot release the
            // reference in the middle of the call.
            GC.KeepAlive(this);
        }

        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        public Int32 StubId { get; }
        private Int32 mReferenceCount = 1;
        private Byte mModuleId;
    }

    // Stub

    internal class InfoReplyStub : IStub
    {
        /// <summary>
        /// Wraps one client-side IInfoReply; Id is the number that the server's proxy addresses.
        /// </summary>
        internal InfoReplyStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IInfoReply instance)
        {
            mModuleId = ch.GetModuleId("fmvli");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;
        }

        internal IInfoReply Instance { get; }

        public Int32 Id { get; }
        public Object Key { get; }

        public bool LogCall(Int32 methodId)
        {
            // Every call is reported as loggable.
            return true;
        }

        /// <summary>
        /// Skips the module byte, then dispatches on the function id; each case frees the request
        /// after reading its arguments.
        /// </summary>
        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream ret = null;
            ByteMarshaller.Decode(data.Reader, ch);
            Int32 methodId = IntMarshaller.Decode(data.Reader, ch);

            FunctionID method = (FunctionID)methodId;
            switch(method)
            {
                case FunctionID.INFOREPLY__REMOVE_REF:
                {
                    // The amount is the proxy's whole count, and the decrement goes through the
                    // connection together with the interface type.
                    Int32 amount = IntMarshaller.Decode(data.Reader, ch);
                    DecreaseReferenceCountLocked(amount);
                    ret = ch.Allocate(0);
                    ch.Free(data);
                    break;
                }
                case FunctionID.INFOREPLY_REPORT_INFO:
                {
                    // The request is freed before the client's object runs, and the reply has no
                    // payload.
                    String info = StringMarshaller.Decode(data.Reader, ch);
                    ch.Free(data);

                    Instance.ReportInfo(info);

                    ret = ch.Allocate(0);

                    break;
                }
                default:
                    // Unknown ids go to Dus.Fatal and leave ret null.
                    Dus.Fatal("Unsupported method: " + methodId);
                    break;
            }
            return ret;
        }

        public void IncreaseReferenceCount()
        {
            ++mReferenceCount;
        }

        /// <summary>
        /// Returns what remains, so 2 minus 2 gives 0; a count below 0 trips the assert.
        /// </summary>
        public Int32 DecreaseReferenceCount(Int32 amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0,"Negative reference count");
            return mReferenceCount;
        }

        private void DecreaseReferenceCountLocked(Int32 amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IInfoReply));
        }

        private Int32 mReferenceCount = 1;
        private readonly Byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
    }
}
