// Stand-in for the maker's IPC framework: one TCP connection that carries calls both ways, with
// the stub and proxy tables of that connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// Every frame is a call id, a reply flag and a length-prefixed payload; a request's payload
    /// starts with the id of the stub it is for. One thread reads the frames: replies wake their
    /// caller, and each request runs on a thread of its own, so a stub may call back into the
    /// other side while that side waits for its reply.
    /// </summary>
    public class ConnectionHandler
    {
        internal ConnectionHandler(TcpClient client, bool isServer, List<String> modules)
        {
            mClient = client;
            mReader = new BinaryReader(client.GetStream());
            mWriter = new BinaryWriter(new BufferedStream(client.GetStream()));
            IsServer = isServer;
            mModules = modules;
        }

        public bool IsServer { get; }

        public bool IsConnected
        {
            get { return mConnected; }
        }

        internal void Start()
        {
            Thread reader = new Thread(ReadFrames);
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>
        /// The module ids are the places in the module list that the client sent when it
        /// connected.
        /// </summary>
        public Byte GetModuleId(String moduleName)
        {
            return (Byte)mModules.IndexOf(moduleName);
        }

        public ByteStream Allocate(Int32 size)
        {
            return new ByteStream(new MemoryStream(size));
        }

        public void Free(ByteStream stream)
        {
            if (stream != null)
            {
                stream.Reader.Dispose();
            }
        }

        /// <summary>
        /// Sends a request and frees it, then waits for the reply; null once the connection is
        /// gone. Each frame goes out whole, so doFlush changes nothing here.
        /// </summary>
        public ByteStream Send(ByteStream stream, bool doFlush)
        {
            Byte[] payload = stream.ToArray();
            Free(stream);
            TaskCompletionSource<Byte[]> reply = new TaskCompletionSource<Byte[]>();
            Int32 callId;
            lock (mPending)
            {
                if (!mConnected)
                {
                    return null;
                }
                callId = ++mLastCallId;
                mPending.Add(callId, reply);
            }
            Write(callId, false, payload);
            Byte[] received = reply.Task.Result;
            return received == null ? null : new ByteStream(new MemoryStream(received));
        }

        /// <summary>
        /// The stub made for the same object and type gets one more reference; otherwise the
        /// factory makes one under the next id.
        /// </summary>
        public IStub GetOrCreateStub(Object key, Type type, Func<Object, Int32, ConnectionHandler, IStub> factory)
        {
            lock (mStubs)
            {
                foreach ((IStub stub, Type stubType) in mStubs.Values)
                {
                    if (stub.Key == key && stubType == type)
                    {
                        stub.IncreaseReferenceCount();
                        return stub;
                    }
                }
                IStub created = factory(key, mNextStubId, this);
                mStubs.Add(mNextStubId++, (created, type));
                return created;
            }
        }

        /// <summary>
        /// Null when no stub has that id.
        /// </summary>
        public IStub GetStub(Int32 id)
        {
            lock (mStubs)
            {
                return mStubs.TryGetValue(id, out (IStub Stub, Type Type) entry) ? entry.Stub : null;
            }
        }

        public void DecreaseStubReferenceCount(IStub stub, Int32 amount, Type type)
        {
            lock (mStubs)
            {
                if (stub.DecreaseReferenceCount(amount) == 0)
                {
                    mStubs.Remove(stub.Id);
                }
            }
        }

        /// <summary>
        /// The live proxy of that stub id gets one more reference; otherwise the factory makes one.
        /// The table holds its proxies weakly, so that their finalizers can release the stubs.
        /// </summary>
        public IProxy GetOrCreateProxy(Int32 stubId, Func<Int32, ConnectionHandler, IProxy> factory)
        {
            lock (mProxies)
            {
                if (mProxies.TryGetValue(stubId, out WeakReference<IProxy> entry) && entry.TryGetTarget(out IProxy proxy))
                {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }
                proxy = factory(stubId, this);
                mProxies[stubId] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }

        public void RemoveProxy(Int32 stubId)
        {
            lock (mProxies)
            {
                mProxies.Remove(stubId);
            }
        }

        /// <summary>
        /// Ends the connection; calls still waiting get null.
        /// </summary>
        internal void Close()
        {
            List<TaskCompletionSource<Byte[]>> waiting;
            lock (mPending)
            {
                if (!mConnected)
                {
                    return;
                }
                mConnected = false;
                waiting = new List<TaskCompletionSource<Byte[]>>(mPending.Values);
                mPending.Clear();
            }
            mClient.Close();
            foreach (TaskCompletionSource<Byte[]> reply in waiting)
            {
                reply.SetResult(null);
            }
        }

        private void ReadFrames()
        {
            try
            {
                while (true)
                {
                    Int32 callId = mReader.ReadInt32();
                    bool isReply = mReader.ReadBoolean();
                    Byte[] payload = new Byte[mReader.ReadInt32()];
                    mReader.BaseStream.ReadExactly(payload);
                    if (isReply)
                    {
                        TaskCompletionSource<Byte[]> reply;
                        lock (mPending)
                        {
                            mPending.Remove(callId, out reply);
                        }
                        // Close may have answered the call with null already.
                        reply?.SetResult(payload);
                    }
                    else
                    {
                        Thread worker = new Thread(() => Dispatch(callId, payload));
                        worker.IsBackground = true;
                        worker.Start();
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            Close();
        }

        /// <summary>
        /// A request whose stub is missing or throws ends this connection, not the process.
        /// </summary>
        private void Dispatch(Int32 callId, Byte[] payload)
        {
            Byte[] answer;
            try
            {
                ByteStream data = new ByteStream(new MemoryStream(payload));
                IStub stub = GetStub(IntMarshaller.Decode(data.Reader, this));
                ByteStream reply = stub.Receive(data, this);
                answer = reply.ToArray();
                Free(reply);
            }
            catch (Exception)
            {
                Close();
                return;
            }
            Write(callId, true, answer);
        }

        private void Write(Int32 callId, bool isReply, Byte[] payload)
        {
            try
            {
                lock (mWriter)
                {
                    mWriter.Write(callId);
                    mWriter.Write(isReply);
                    mWriter.Write(payload.Length);
                    mWriter.Write(payload);
                    mWriter.Flush();
                }
            }
            catch (IOException)
            {
                Close();
            }
            catch (ObjectDisposedException)
            {
                Close();
            }
        }

        private readonly TcpClient mClient;
        private readonly BinaryReader mReader;
        private readonly BinaryWriter mWriter;
        private readonly List<String> mModules;
        private volatile bool mConnected = true;
        private Int32 mLastCallId;
        private readonly Dictionary<Int32, TaskCompletionSource<Byte[]>> mPending = new Dictionary<Int32, TaskCompletionSource<Byte[]>>();
        private Int32 mNextStubId;
        private readonly Dictionary<Int32, (IStub Stub, Type Type)> mStubs = new Dictionary<Int32, (IStub Stub, Type Type)>();
        private readonly Dictionary<Int32, WeakReference<IProxy>> mProxies = new Dictionary<Int32, WeakReference<IProxy>>();
    }
}
