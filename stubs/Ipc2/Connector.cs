// Stand-in for the maker's IPC framework: serving a service on TCP and connecting to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// The port of a service is the environment variable SERVICE_PORT (FMVLI_PORT for FMVLI), else
    /// DEFAULT_PORT. A client opens with its service name, its module list and its protocol
    /// checksum; the server answers with an empty string, or with why it refuses.
    /// </summary>
    public class Connector
    {
        private const Int32 DEFAULT_PORT = 47321;

        protected void SetProtocolChksum(String chksum)
        {
            mProtocolChksum = chksum;
        }

        /// <summary>
        /// Listens on loopback only unless allowRemote is set. On each connection the factory makes
        /// the root stub, id 0, for the instance.
        /// </summary>
        protected void RegisterServerImpl(String serviceName, bool allowRemote, Type type, Object instance, Func<Object, Int32, ConnectionHandler, IStub> factory, List<String> modules)
        {
            TcpListener listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, GetPort(serviceName));
            listener.Start();
            mListener = listener;
            Thread accept = new Thread(() => Accept(listener, serviceName, type, instance, factory));
            accept.IsBackground = true;
            accept.Start();
        }

        /// <summary>
        /// Stops listening and closes the server's connections.
        /// </summary>
        protected void UnregisterServerImpl()
        {
            mListener.Stop();
            lock (mConnections)
            {
                foreach (ConnectionHandler ch in mConnections)
                {
                    ch.Close();
                }
                mConnections.Clear();
            }
        }

        /// <summary>
        /// Connects to host, or to this machine's loopback when host is null.
        /// </summary>
        protected ConnectionHandler ConnectImpl(String serviceName, String host, List<String> modules)
        {
            TcpClient client = new TcpClient(host ?? IPAddress.Loopback.ToString(), GetPort(serviceName));
            client.NoDelay = true;
            BinaryWriter writer = new BinaryWriter(client.GetStream());
            writer.Write(serviceName);
            writer.Write(modules.Count);
            foreach (String module in modules)
            {
                writer.Write(module);
            }
            writer.Write(mProtocolChksum);
            String refusal = new BinaryReader(client.GetStream()).ReadString();
            if (refusal != "")
            {
                client.Close();
                Dus.Dus.Fatal(refusal);
            }
            ConnectionHandler ch = new ConnectionHandler(client, false, modules);
            ch.Start();
            return ch;
        }

        protected void DisconnectImpl(ConnectionHandler ch)
        {
            ch.Close();
        }

        private void Accept(TcpListener listener, String serviceName, Type type, Object instance, Func<Object, Int32, ConnectionHandler, IStub> factory)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // Each handshake runs on a thread of its own, so a client that is slow to
                    // open does not hold up the next.
                    Thread answer = new Thread(() =>
                    {
                        try
                        {
                            Answer(client, serviceName, type, instance, factory);
                        }
                        catch (Exception)
                        {
                            // A client that fails its handshake loses only its own connection.
                            client.Close();
                        }
                    });
                    answer.IsBackground = true;
                    answer.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
                // The listener was stopped before the next accept began.
            }
        }

        private void Answer(TcpClient client, String serviceName, Type type, Object instance, Func<Object, Int32, ConnectionHandler, IStub> factory)
        {
            client.NoDelay = true;
            BinaryReader reader = new BinaryReader(client.GetStream());
            String service = reader.ReadString();
            List<String> modules = new List<String>();
            for (Int32 count = reader.ReadInt32(); count > 0; count--)
            {
                modules.Add(reader.ReadString());
            }
            String chksum = reader.ReadString();
            String refusal = "";
            if (service != serviceName)
            {
                refusal = "This server serves " + serviceName + ", not " + service;
            }
            else if (chksum != "" && mProtocolChksum != "" && chksum != mProtocolChksum)
            {
                refusal = "Protocol checksums differ";
            }
            new BinaryWriter(client.GetStream()).Write(refusal);
            if (refusal != "")
            {
                client.Close();
                return;
            }
            ConnectionHandler ch = new ConnectionHandler(client, true, modules);
            // The first stub of a connection gets id 0: the root stub that Connect calls.
            ch.GetOrCreateStub(instance, type, factory);
            lock (mConnections)
            {
                mConnections.RemoveAll(connection => !connection.IsConnected);
                mConnections.Add(ch);
            }
            ch.Start();
        }

        private static Int32 GetPort(String serviceName)
        {
            String port = Environment.GetEnvironmentVariable(serviceName + "_PORT");
            return port == null ? DEFAULT_PORT : Int32.Parse(port);
        }

        private String mProtocolChksum = "";
        private TcpListener mListener;
        private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();
    }
}
