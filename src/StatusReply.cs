/*
 * Carries IStatusReply calls from the server to an object that lives on the client.
 * StatusReplyMarshaller creates a stub when a client encodes a reference, and a proxy when the
 * server decodes one. StatusReplyProxy sends ReportStatus as a header plus a Status marshalled by
 * StatusMarshaller, then blocks for an empty reply. StatusReplyStub decodes the Status and calls
 * the client's object. The proxy and stub keep reference counts, and the proxy returns its whole
 * count in one STATUSREPLY__REMOVE_REF message.
 */
using System;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Fmvli
{
    // Marshalling

    public static class StatusReplyMarshaller
    {
        public static Int32 SizeOf(IStatusReply value)
        {
            // Always four bytes, the stub id.
            return sizeof(Int32);
        }

        /// <summary>
        /// On the server the value must be a proxy received from a client, so its stub id goes
        /// back. On the client, the broker finds or makes a stub for the local object.
        /// </summary>
        public static void Encode(System.IO.BinaryWriter toSend, IStatusReply statusReply, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            Int32 stubId;
            if (ch.IsServer)
            {
                var proxy = statusReply as IProxy;
                stubId = proxy.StubId;
            }
            else
            {
                var stub = ch.GetOrCreateStub(statusReply, typeof(IStatusReply), (key, id, handler) => brokers.Fmvli.MakeStatusReplyStub(key, id, handler, brokers, statusReply));
                stubId = stub.Id;
            }
            toSend.Write(stubId);
        }

        /// <summary>
        /// Mirror of Encode. The server gets a proxy shared for each stub id, and the client gets
        /// its own object back from the stub.
        /// </summary>
        public static IStatusReply Decode(System.IO.BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IStatusReply ret = null;
            Int32 stubId = data.ReadInt32();
            if (ch.IsServer)
            {
                ret = ch.GetOrCreateProxy(stubId, (id, handler) => brokers.Fmvli.MakeStatusReplyProxy(id, handler, brokers)) as IStatusReply;
            }
            else
            {
                IStub stub = ch.GetStub(stubId);
                ret = brokers.Fmvli.GetStatusReplyInstance(stub);
            }
            return ret;
        }
    }

    // Proxy

    internal class StatusReplyProxy : IStatusReply, IProxy
    {
        internal StatusReplyProxy(Int32 stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            // The module id is looked up once by name and written into every message header.
            mModuleId = mConnectionHandler.GetModuleId("fmvli");
        }

        // object is about to be finalized
        ~StatusReplyProxy()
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
        /// mDisposed is set first so the finalizer will not release again. When connected, the
        /// proxy sends the 9-byte header plus the four-byte local count, 13 bytes in all. For
        /// example, a count of 3 lowers the stub's count by 3. The proxy leaves the handler either
        /// way.
        /// </summary>
        public void ReleaseReferences()
        {
            mDisposed = true;
            if(mConnectionHandler.IsConnected) 
            {
                ByteStream toSend = mConnectionHandler.Allocate(13);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.STATUSREPLY__REMOVE_REF, mConnectionHandler);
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
        /// Blocks until the client replies, even though that reply carries nothing.
        /// </summary>
        public void ReportStatus(Status status)
        {
            // A 9-byte header plus whatever StatusMarshaller.SizeOf gives for this status.
            Int32 totalSize = 9;
            totalSize += StatusMarshaller.SizeOf(status);

            ByteStream toSend = mConnectionHandler.Allocate(totalSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.STATUSREPLY_REPORT_STATUS, mConnectionHandler);
            StatusMarshaller.Encode(toSend.Writer, status, mConnectionHandler);

            ByteStream received = mConnectionHandler.Send(toSend, true);
            mConnectionHandler.Free(received);
            // Keeps the proxy reachable until the reply is freed, so finalization cannot release
            // the reference during the call.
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

    internal class StatusReplyStub : IStub
    {
        /// <summary>
        /// Wraps one client-side IStatusReply; Id is the number that the server's proxy addresses.
        /// </summary>
        internal StatusReplyStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IStatusReply instance)
        {
            mModuleId = ch.GetModuleId("fmvli");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;
        }

        internal IStatusReply Instance { get; }

        public Int32 Id { get; }
        public Object Key { get; }

        public bool LogCall(Int32 methodId)
        {
            // Every call is reported as loggable.
            return true;
        }

        /// <summary>
        /// Skips the module byte, then dispatches on the function id; each case frees the request
        /// once its arguments are decoded.
        /// </summary>
        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream ret = null;
            ByteMarshaller.Decode(data.Reader, ch);
            Int32 methodId = IntMarshaller.Decode(data.Reader, ch);

            FunctionID method = (FunctionID)methodId;
            switch(method)
            {
                case FunctionID.STATUSREPLY__REMOVE_REF:
                {
                    // The amount is the proxy's whole count, and the decrement is made through the
                    // connection with the interface type.
                    Int32 amount = IntMarshaller.Decode(data.Reader, ch);
                    DecreaseReferenceCountLocked(amount);
                    ret = ch.Allocate(0);
                    ch.Free(data);
                    break;
                }
                case FunctionID.STATUSREPLY_REPORT_STATUS:
                {
                    // The request is freed before the client's object runs, and the reply is
                    // empty.
                    Status status = StatusMarshaller.Decode(data.Reader, ch);
                    ch.Free(data);

                    Instance.ReportStatus(status);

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
        /// Returns the remaining count, so 3 minus 3 gives 0; a count below 0 trips the assert.
        /// </summary>
        public Int32 DecreaseReferenceCount(Int32 amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0,"Negative reference count");
            return mReferenceCount;
        }

        private void DecreaseReferenceCountLocked(Int32 amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IStatusReply));
        }

        private Int32 mReferenceCount = 1;
        private readonly Byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
    }
}
