/*
 * Test doubles for a connector over the IPC layer. TestServer logs each call as text into Calls
 * and hands out one TestSession per client name. Each session logs into that same collection and
 * answers through the reply callbacks, which TestReplies queues so a test can take them.
 * TestBroker extends InterfaceBroker to note the session stub's connection and id and to count
 * session proxies. With RootVersion set, it puts a VersionStub in place of the root stub. Reboot
 * answers from its own thread, so a test can see the call recorded while the reply is still
 * pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Fmvli.Tests
{
    /// <summary>
    /// Records each call it gets as text; one session per client name.
    /// </summary>
    internal class TestServer : IFmvl
    {
        /// <summary>
        /// RegisterClient throws for this name only after logging it, so a refused registration
        /// still shows up in Calls.
        /// </summary>
        public const String FAILING_CLIENT = "failing";

        /// <summary>
        /// A blocking collection lets a test Take the next call and wait until it arrives, even
        /// when it is added on another thread.
        /// </summary>
        public readonly BlockingCollection<String> Calls = new BlockingCollection<String>();

        /// <summary>
        /// Reboot reports its status once this is set.
        /// </summary>
        public readonly ManualResetEventSlim Later = new ManualResetEventSlim();

        public IServerSession RegisterClient(String clientName)
        {
            Calls.Add("RegisterClient " + clientName);
            if (clientName == FAILING_CLIENT)
            {
                throw new InvalidOperationException("Refused " + clientName);
            }
            // The lock guards mSessions, and a repeated name gets the stored session back. For
            // example, registering "a" twice yields one TestSession, while "a" and "b" yield two.
            lock (mSessions)
            {
                if (!mSessions.TryGetValue(clientName, out IServerSession session))
                {
                    session = new TestSession(this);
                    mSessions.Add(clientName, session);
                }
                return session;
            }
        }

        private readonly Dictionary<String, IServerSession> mSessions = new Dictionary<String, IServerSession>();
    }

    internal class TestSession : IServerSession
    {
        public TestSession(TestServer server)
        {
            mServer = server;
        }

        public void SetFmvlDataPath(String path, IStatusReply statusReply) => Report("SetFmvlDataPath " + path, statusReply, Status.Ok);
        public void Format(String partitionName, IStatusReply statusReply) => Report("Format " + partitionName, statusReply, Status.Ok);
        public void FormatAll(MfpType mfpType, IStatusReply statusReply) => Report("FormatAll " + mfpType, statusReply, Status.Ok);
        /// <summary>
        /// BackupData is the one status call answered with NokNoSuchFile rather than Ok, which lets
        /// a test see a non-Ok status come through.
        /// </summary>
        public void BackupData(String dataName, String fileName, IStatusReply statusReply) => Report("BackupData " + dataName + " " + fileName, statusReply, Status.NokNoSuchFile);
        public void RestoreData(String dataName, String fileName, IStatusReply statusReply) => Report("RestoreData " + dataName + " " + fileName, statusReply, Status.Ok);
        public void DownloadFirmware(String fileName, IStatusReply statusReply) => Report("DownloadFirmware " + fileName, statusReply, Status.Ok);
        public void GetFile(String dataName, String fileName, IStatusReply statusReply) => Report("GetFile " + dataName + " " + fileName, statusReply, Status.Ok);
        public void Shutdown(IStatusReply statusReply) => Report("Shutdown", statusReply, Status.Ok);
        public void ReaderOn(IStatusReply statusReply) => Report("ReaderOn", statusReply, Status.Ok);
        public void ReaderOff(IStatusReply statusReply) => Report("ReaderOff", statusReply, Status.Ok);

        /// <summary>
        /// The call is recorded at once, but the status is sent from a new thread after Later is
        /// set or FmvlConnectorTests.WAIT runs out. The result of Wait is ignored, so Ok is
        /// reported in both cases.
        /// </summary>
        public void Reboot(IStatusReply statusReply)
        {
            mServer.Calls.Add("Reboot");
            new Thread(() =>
            {
                mServer.Later.Wait(FmvlConnectorTests.WAIT);
                statusReply.ReportStatus(Status.Ok);
            }).Start();
        }

        public void Info(IInfoReply infoReply)
        {
            mServer.Calls.Add("Info");
            infoReply.ReportInfo("info");
        }

        /// <summary>
        /// This call takes no reply object, so recording it in Calls is all it does.
        /// </summary>
        public void SetIpAddress(String ipAddress)
        {
            mServer.Calls.Add("SetIpAddress " + ipAddress);
        }

        public void GetVersion(String param, IInfoReply infoReply)
        {
            mServer.Calls.Add("GetVersion " + param);
            infoReply.ReportInfo("1.1.0 for " + param);
        }

        /// <summary>
        /// The call is added to Calls before the status is reported, so a test that has received
        /// the status finds the call already logged.
        /// </summary>
        private void Report(String call, IStatusReply statusReply, Status status)
        {
            mServer.Calls.Add(call);
            statusReply.ReportStatus(status);
        }

        private readonly TestServer mServer;
    }

    internal class TestReplies : IStatusReply, IInfoReply
    {
        /// <summary>
        /// Each collection keeps replies in the order they arrive, and blocks a taker until one is
        /// there.
        /// </summary>
        public readonly BlockingCollection<Status> Statuses = new BlockingCollection<Status>();
        public readonly BlockingCollection<String> Infos = new BlockingCollection<String>();

        public void ReportStatus(Status status)
        {
            Statuses.Add(status);
        }

        public void ReportInfo(String info)
        {
            Infos.Add(info);
        }
    }

    internal class TestBrokers : IInterfaceBrokers
    {
        public TestBrokers(InterfaceBroker broker)
        {
            Fmvli = broker;
        }

        public InterfaceBroker Fmvli { get; }
    }

    /// <summary>
    /// Notes the session stubs and proxies it makes; with RootVersion set, the root stub answers
    /// the connect call with that version.
    /// </summary>
    internal class TestBroker : InterfaceBroker
    {
        /// <summary>
        /// While this is null, the base root stub is made.
        /// </summary>
        public String RootVersion;
        public ConnectionHandler SessionConnection;
        public Int32 SessionStubId;
        public Int32 SessionProxies;

        public override IStub MakeFmvlStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IFmvl instance)
        {
            return RootVersion == null ? base.MakeFmvlStub(key, id, ch, brokers, instance) : new VersionStub(key, id, brokers, RootVersion);
        }

        public override IStub MakeServerSessionStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance)
        {
            // Only the most recent session stub is remembered, because each new one overwrites
            // these fields.
            SessionConnection = ch;
            SessionStubId = id;
            return base.MakeServerSessionStub(key, id, ch, brokers, instance);
        }

        public override IProxy MakeServerSessionProxy(Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // Counts every session proxy made, then defers to the base broker.
            SessionProxies++;
            return base.MakeServerSessionProxy(id, ch, brokers);
        }
    }

    /// <summary>
    /// A root stub that answers every call as the connect call, with its own version.
    /// </summary>
    internal class VersionStub : IStub
    {
        public VersionStub(Object key, Int32 id, IInterfaceBrokers brokers, String version)
        {
            Key = key;
            Id = id;
            mBrokers = brokers;
            mVersion = version;
        }

        public Int32 Id { get; }
        public Object Key { get; }

        /// <summary>
        /// The incoming data is freed unread, so every call gets the same reply: Key encoded as an
        /// IFmvl, then the version string. A Key that is not an IFmvl makes the cast throw.
        /// </summary>
        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ch.Free(data);
            ByteStream reply = ch.Allocate(0);
            FmvlMarshaller.Encode(reply.Writer, (IFmvl)Key, ch, mBrokers);
            StringMarshaller.Encode(reply.Writer, mVersion, ch);
            return reply;
        }

        public void IncreaseReferenceCount()
        {
        }

        /// <summary>
        /// Returns 1 whatever the amount, so the count this stub reports never reaches zero.
        /// </summary>
        public Int32 DecreaseReferenceCount(Int32 amount)
        {
            return 1;
        }

        private readonly IInterfaceBrokers mBrokers;
        private readonly String mVersion;
    }
}
