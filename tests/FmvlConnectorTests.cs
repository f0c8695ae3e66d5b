/*
 * Runs an FMVL server and client in this one process over loopback TCP through FmvlConnector and
 * checks what crosses the connection in both directions. xUnit makes a fresh instance for each
 * test. The constructor points FMVLI_PORT at a free port. The test then serves and connects
 * through Serve, Open or FmvlConnector itself, and Dispose undoes whatever was set up. Calls the
 * server receives are checked in mServer.Calls, and statuses and infos sent back are checked in
 * mReplies. Some tests swap in test brokers on one side, or write handshake and frame bytes by
 * hand.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Ixvera.Proglibs.Ipc2;
using Xunit;

namespace Ixvera.IFace.Fmvli.Tests
{
    /// <summary>
    /// Server and client in this process, over loopback on a free port, through FmvlConnector.
    /// </summary>
    [Collection("Loopback TCP")]
    public class FmvlConnectorTests : IDisposable
    {
        /// <summary>
        /// Bounds each wait, so a reply that never comes fails the test instead of hanging it.
        /// </summary>
        internal static readonly TimeSpan WAIT = TimeSpan.FromSeconds(10);

        public FmvlConnectorTests()
        {
            // Binding port 0 lets the system pick a free port. It is read back and put in
            // FMVLI_PORT for both server and client, and the probe stops so the server can bind
            // it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            mPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            Environment.SetEnvironmentVariable("FMVLI_PORT", mPort.ToString());
            probe.Stop();
        }

        /// <summary>
        /// Only what the test set up is undone: a connection if mFmvl was set, a server if Serve
        /// ran.
        /// </summary>
        public void Dispose()
        {
            if (mFmvl != null)
            {
                FmvlConnector.Disconnect(mFmvl);
            }
            if (mServing)
            {
                FmvlConnector.UnregisterServer();
            }
        }

        [Fact]
        public void RegisterClientGivesTheServerTheNameAndTheClientASession()
        {
            IServerSession session = Open("alice");

            Assert.Equal(new[] { "RegisterClient alice" }, mServer.Calls.ToArray());
            Assert.NotNull(session);
        }

        [Fact]
        public void StatusCallsCarryTheirArgumentsAndTheStatusReportedInsideTheCall()
        {
            IServerSession session = Open("alice");

            session.BackupData("settings", "backup.bin", mReplies);
            // This is checked before any wait, so the status must arrive before BackupData
            // returns.
            Assert.Equal(new[] { Status.NokNoSuchFile }, mReplies.Statuses.ToArray());
            session.FormatAll(MfpType.Iprc850, mReplies);

            // Index 0 is always the RegisterClient that Open made, and later calls follow in the
            // order sent.
            Assert.Equal(new[] { "RegisterClient alice", "BackupData settings backup.bin", "FormatAll Iprc850" }, mServer.Calls.ToArray());
            Assert.Equal(new[] { Status.NokNoSuchFile, Status.Ok }, mReplies.Statuses.ToArray());
        }

        [Fact]
        public void GetVersionSendsItsParamAndBringsBackTheServersText()
        {
            IServerSession session = Open("alice");

            // The same object is a status reply first, so its stubs must be told apart by type.
            session.ReaderOn(mReplies);
            session.GetVersion("firmware", mReplies);

            // Next waits up to WAIT for the info.
            Assert.Equal("1.1.0 for firmware", Next(mReplies.Infos));
        }

        [Fact]
        public void SetIpAddressArrivesWithoutAReply()
        {
            IServerSession session = Open("alice");

            session.SetIpAddress("127.0.0.9");

            // Index 1 because RegisterClient holds index 0. It is checked without waiting, so the
            // call must reach the server before SetIpAddress returns.
            Assert.Equal("SetIpAddress 127.0.0.9", mServer.Calls.ToArray()[1]);
            Assert.Empty(mReplies.Statuses);
        }

        [Fact]
        public void StatusReportedFromAnotherThreadAfterTheCallReturnedArrives()
        {
            IServerSession session = Open("alice");

            session.Reboot(mReplies);
            // No status yet: the server reports only once Later is set.
            Assert.Empty(mReplies.Statuses);
            mServer.Later.Set();

            Assert.Equal(Status.Ok, Next(mReplies.Statuses));
        }

        [Fact]
        public void ReleaseReferencesGivesBackEveryReferenceAndRemovesTheServersStub()
        {
            TestBroker broker = new TestBroker();
            Serve(false, new TestBrokers(broker));
            mFmvl = FmvlConnector.Connect();
            IServerSession session = mFmvl.RegisterClient("alice");
            // Both calls give the same proxy, which then holds two references. The stub is gone
            // afterwards only if ReleaseReferences returns both.
            Assert.Same(session, mFmvl.RegisterClient("alice"));
            Assert.NotNull(broker.SessionConnection.GetStub(broker.SessionStubId));

            ((IProxy)session).ReleaseReferences();

            Assert.Null(broker.SessionConnection.GetStub(broker.SessionStubId));
        }

        [Fact]
        public void ASubstituteBrokerIsTheOneUsed()
        {
            TestBroker broker = new TestBroker();
            // The server uses the default brokers while the client uses the substitute, whose
            // SessionProxies shows it made the session proxy.
            Serve(false, null);
            mFmvl = FmvlConnector.ConnectUsingBrokers(new TestBrokers(broker));

            mFmvl.RegisterClient("alice");

            Assert.Equal(1, broker.SessionProxies);
        }

        [Fact]
        public void ACallAfterDisconnectFails()
        {
            Open("alice");

            FmvlConnector.Disconnect(mFmvl);

            // Once disconnected, a call surfaces as InvalidOperationException rather than hanging.
            Assert.Throws<InvalidOperationException>(() => mFmvl.RegisterClient("bob"));
        }

        [Fact]
        public void AServerCallThatThrowsEndsOnlyItsOwnConnection()
        {
            Serve(false, null);
            IFmvl failing = FmvlConnector.Connect();

            // The server's throw closes this connection only; the second Connect shows the server
            // still accepts and serves others.
            Assert.Throws<InvalidOperationException>(() => failing.RegisterClient(TestServer.FAILING_CLIENT));

            mFmvl = FmvlConnector.Connect();
            Assert.NotNull(mFmvl.RegisterClient("alice"));
        }

        [Fact]
        public void ARequestCutShortByALostConnectionIsNotCarriedOut()
        {
            Serve(false, null);
            using (TcpClient lost = new TcpClient(IPAddress.Loopback.ToString(), mPort))
            {
                BinaryWriter writer = new BinaryWriter(lost.GetStream());
                writer.Write("FMVLI");
                writer.Write(1);
                writer.Write("fmvli");
                // This hand-written handshake gives service name, one module and an empty
                // checksum. An empty checksum skips the comparison, so the server answers "" and
                // accepts.
                writer.Write("");
                Assert.Equal("", new BinaryReader(lost.GetStream()).ReadString());
                // A frame for RegisterClient("alice") on the root stub, of which only "ali" is sent.
                writer.Write(1);
                writer.Write(false);
                // The declared payload is 18 bytes: stub id 4, one byte, function id 4, string
                // length 4, then five UTF-8 bytes. Only 16 follow, and the socket closes at the
                // end of the using block.
                writer.Write(18);
                writer.Write(0);
                writer.Write((Byte)0);
                writer.Write((Int32)FunctionID.FMVL_REGISTER_CLIENT);
                writer.Write(5);
                writer.Write(Encoding.UTF8.GetBytes("ali"));
            }

            mFmvl = FmvlConnector.Connect();
            mFmvl.RegisterClient("bob");

            // Only bob's call appears, so the partial frame never reached the server's session.
            Assert.Equal(new[] { "RegisterClient bob" }, mServer.Calls.ToArray());
        }

        [Fact]
        public void AClientThatHasNotOpenedYetDoesNotHoldUpTheNext()
        {
            Serve(false, null);
            using (TcpClient silent = new TcpClient(IPAddress.Loopback.ToString(), mPort))
            {
                // The silent client has connected but sent nothing. Connect finishing within WAIT
                // shows its handshake does not wait behind that one.
                Task<IFmvl> connect = Task.Run(() => FmvlConnector.Connect());

                Assert.True(connect.Wait(WAIT), "Connect waited for the silent client");
                mFmvl = connect.Result;
            }
        }

        [Fact]
        public void ConnectWithNothingListeningThrows()
        {
            // Nothing listens on the probed port, and ThrowsAny also accepts exceptions derived
            // from SocketException.
            Assert.ThrowsAny<SocketException>(() => FmvlConnector.Connect());
        }

        [Fact]
        public void ConnectFailsWhenTheServerAnswersAnotherVersion()
        {
            TestBroker broker = new TestBroker();
            // The test broker on the server side answers the root call with this version. The
            // client must refuse it and name it in the message.
            broker.RootVersion = "2.0.0";
            Serve(false, new TestBrokers(broker));

            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => FmvlConnector.Connect());

            Assert.Contains("2.0.0", error.Message);
        }

        [Fact]
        public void OnlyAServerThatAllowsRemoteClientsServesOtherAddresses()
        {
            Serve(false, null);
            Assert.ThrowsAny<SocketException>(() => FmvlConnector.Connect("127.0.0.2"));
            FmvlConnector.UnregisterServer();

            // With remote clients allowed the listener binds IPAddress.Any, which also takes
            // 127.0.0.2.
            Serve(true, null);
            mFmvl = FmvlConnector.Connect("127.0.0.2");

            Assert.NotNull(mFmvl.RegisterClient("alice"));
        }

        private void Serve(bool allowRemote, IInterfaceBrokers brokers)
        {
            if (brokers == null)
            {
                // With no brokers given, the server uses FmvlConnector's own.
                FmvlConnector.RegisterServer(mServer, allowRemote);
            }
            else
            {
                FmvlConnector.RegisterServerUsingBrokers(mServer, allowRemote, brokers);
            }
            // Set only after registering succeeds, so Dispose unregisters just a server that
            // exists.
            mServing = true;
        }

        private IServerSession Open(String clientName)
        {
            Serve(false, null);
            mFmvl = FmvlConnector.Connect();
            return mFmvl.RegisterClient(clientName);
        }

        private static T Next<T>(BlockingCollection<T> arrived)
        {
            // TryTake with a timeout turns a missing reply into a failed assertion.
            Assert.True(arrived.TryTake(out T value, WAIT), "Nothing arrived in time");
            return value;
        }

        /// <summary>
        /// New for each test, since xUnit builds a new instance per test, so Calls and replies
        /// start empty.
        /// </summary>
        private readonly TestServer mServer = new TestServer();
        private readonly TestReplies mReplies = new TestReplies();
        private readonly Int32 mPort;
        private bool mServing;
        private IFmvl mFmvl;
    }

    /// <summary>
    /// FMVLI_PORT is process-wide and each test binds its own server, so this collection never runs
    /// alongside others.
    /// </summary>
    [CollectionDefinition("Loopback TCP", DisableParallelization = true)]
    public class LoopbackTcpCollection
    {
    }
}
