/*
 * Client-side proxy that turns each IServerSession call into a request message for a remote stub.
 * Every message starts with the stub id, the module id byte and the function id, followed by the
 * arguments in parameter order. Each method sizes its buffer exactly before writing. All calls
 * share one connection handler, which allocates, sends and frees the buffers. A reference count
 * tracked here is handed back to the stub in one REMOVE_REF message when the proxy is released or
 * finalized.
 */
using System;

namespace Ixvera.IFace.Fmvli
{
    /// <summary>
    /// Instances come from the broker when ServerSessionMarshaller.Decode runs on the client;
    /// StubId is what that marshaller writes back when the proxy is passed on again.
    /// </summary>
    internal class ServerSessionProxy : IServerSession, global::Ixvera.Proglibs.Ipc2.IProxy
    {
        /// <summary>
        /// Set at the start of ReleaseReferences, so the finalizer does not release a second time
        /// after an explicit release.
        /// </summary>
        private bool mDisposed;
        global::Ixvera.Proglibs.Ipc2.ConnectionHandler mConnectionHandler;
        /// <summary>
        /// Handed to StatusReplyMarshaller and InfoReplyMarshaller whenever a callback object is
        /// encoded.
        /// </summary>
        private readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// Id of the remote stub, written first in every message so the receiving side can address
        /// that stub.
        /// </summary>
        public int StubId { get; }
        /// <summary>
        /// Looked up once by the name fmvli and written as the single byte after the stub id.
        /// </summary>
        private byte mModuleId;
        /// <summary>
        /// Starts at 1 and only grows here. Its current value is sent as the amount in REMOVE_REF,
        /// so one message releases every reference this proxy holds.
        /// </summary>
        private int mReferenceCount = 1;

        internal ServerSessionProxy(int stubId, global::Ixvera.Proglibs.Ipc2.ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            this.StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("fmvli");
        }

        /// <summary>
        /// Finalizer path for proxies that were never released explicitly; it sends the release
        /// only if ReleaseReferences has not run. Any exception is swallowed because an exception
        /// escaping a finalizer would end the process.
        /// </summary>
        ~ServerSessionProxy()
        {
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch(System.Exception)
            {
            }
        }

        /// <summary>
        /// Sends REMOVE_REF with the accumulated count only while the connection is up, then
        /// unregisters the proxy from the handler.
        /// </summary>
        public void ReleaseReferences()
        {
            // Set before sending, so a later finalizer run skips the release even if sending
            // throws.
            this.mDisposed = true;

            if (mConnectionHandler.IsConnected)
            {
                // 13 bytes = 4 stub id + 1 module id + 4 function id + 4 amount, all fixed-size.
                global::Ixvera.Proglibs.Ipc2.ByteStream disconnectData = mConnectionHandler.Allocate(13 /* stubId + moduleId + functionId + amount */);

                global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(disconnectData.Writer, StubId, mConnectionHandler);
                Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(disconnectData.Writer, mModuleId, mConnectionHandler);
                global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(disconnectData.Writer, (int) FunctionID.SERVERSESSION__REMOVE_REF, mConnectionHandler);
                // Example: a proxy whose count was raised twice sends 3, and the stub side passes
                // that 3 on through DecreaseReferenceCountLocked.
                global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(disconnectData.Writer, mReferenceCount, mConnectionHandler);

                global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(disconnectData, doFlush: true);
                // The reply carries nothing the proxy reads, so it is freed at once to return the
                // buffer to the handler; every call method below does the same.
                mConnectionHandler.Free(reply);
            }

            // Runs whether or not the message went out, removing the handler's entry for StubId.
            mConnectionHandler.RemoveProxy(this.StubId);
        }

        /// <summary>
        /// Guarded by a lock on the proxy; each call adds one to the amount the stub side is asked
        /// to release later.
        /// </summary>
        public void IncreaseReferenceCount()
        {
            lock(this)
            {
                mReferenceCount++;
            }
        }

        /// <summary>
        /// Message: the 9-byte header, then the path string, then the status reply reference. The
        /// sizes must add up to exactly what the Encode calls write into the allocated buffer.
        /// </summary>
        public void SetFmvlDataPath(System.String path, IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */ + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(path); 

            // The 5 bytes are the int stub id and the byte module id; with the 4-byte function id
            // they form the 9-byte header every request carries.
            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            // The fields after the stub id must come in the order ServerSessionStub.Receive
            // decodes them: module id, function id, then the arguments.
            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_SET_FMVL_DATA_PATH, mConnectionHandler);

            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, path, mConnectionHandler);
            // Encoded through the brokers so the stub side can decode it back into an
            // IStatusReply.
            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            // KeepAlive keeps statusReply and this proxy reachable until Send has returned.
            // Without it the GC could finalize the proxy mid-call, and its finalizer would send
            // REMOVE_REF while the request is still in flight.
            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Same layout as SetFmvlDataPath, with the partition name as the string; only the function
        /// id differs.
        /// </summary>
        public void Format(System.String partitionName, IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */ + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(partitionName); 

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_FORMAT, mConnectionHandler);

            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, partitionName, mConnectionHandler);
            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Fixed-size example: 4 function id + 4 MfpType + 5 header = 13 bytes, plus whatever
        /// StatusReplyMarshaller.SizeOf reports.
        /// </summary>
        public void FormatAll(MfpType mfpType, IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */ + MfpTypeMarshaller.SizeOf(mfpType); 

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_FORMAT_ALL, mConnectionHandler);

            // Written as its int32 ordinal, matching the 4 bytes counted above.
            MfpTypeMarshaller.Encode(toSend.Writer, mfpType, mConnectionHandler);
            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Carries two strings, dataName then fileName. The stub decodes them in that order, so
        /// swapping the Encode calls would swap the values on the server.
        /// </summary>
        public void BackupData(System.String dataName, System.String fileName, IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */ + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(dataName) + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(fileName); 

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_BACKUP_DATA, mConnectionHandler);

            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, dataName, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, fileName, mConnectionHandler);
            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Layout identical to BackupData; the function id alone tells the stub to restore rather
        /// than back up.
        /// </summary>
        public void RestoreData(System.String dataName, System.String fileName, IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */ + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(dataName) + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(fileName); 

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_RESTORE_DATA, mConnectionHandler);

            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, dataName, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, fileName, mConnectionHandler);
            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Sized and written like SetFmvlDataPath, with fileName as the only string.
        /// </summary>
        public void DownloadFirmware(System.String fileName, IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */ + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(fileName); 

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_DOWNLOAD_FIRMWARE, mConnectionHandler);

            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, fileName, mConnectionHandler);
            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Carries the same two strings as BackupData, in the same order, under its own function
        /// id.
        /// </summary>
        public void GetFile(System.String dataName, System.String fileName, IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */ + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(dataName) + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(fileName); 

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_GET_FILE, mConnectionHandler);

            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, dataName, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, fileName, mConnectionHandler);
            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Takes no arguments beyond the callback, so the buffer is the 9-byte header plus the
        /// status reply size.
        /// </summary>
        public void Reboot(IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */;

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_REBOOT, mConnectionHandler);

            // The callback is the only payload; the stub decodes it directly after the function
            // id.
            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Same shape as Reboot; only the function id written below differs.
        /// </summary>
        public void Shutdown(IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */;

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_SHUTDOWN, mConnectionHandler);

            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Uses InfoReplyMarshaller instead of the status one, so the stub decodes an IInfoReply
        /// for this call.
        /// </summary>
        public void Info(IInfoReply infoReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */;

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += InfoReplyMarshaller.SizeOf(infoReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_INFO, mConnectionHandler);

            InfoReplyMarshaller.Encode(toSend.Writer, infoReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            // Keeps the info reply object, not a status reply, reachable until Send returns.
            System.GC.KeepAlive(infoReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Same shape as Reboot, carrying SERVERSESSION_READER_ON.
        /// </summary>
        public void ReaderOn(IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */;

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_READER_ON, mConnectionHandler);

            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Mirror of ReaderOn that sends SERVERSESSION_READER_OFF instead.
        /// </summary>
        public void ReaderOff(IStatusReply statusReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */;

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += StatusReplyMarshaller.SizeOf(statusReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_READER_OFF, mConnectionHandler);

            StatusReplyMarshaller.Encode(toSend.Writer, statusReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(statusReply);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// The only method without a callback: the buffer is the 9-byte header plus the string, and
        /// only the proxy itself needs KeepAlive.
        /// </summary>
        public void SetIpAddress(System.String ipAddress)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */ + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(ipAddress); 

            bufferSize += 5 /* Stub Id + Module Id */;

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_SET_IP_ADDRESS, mConnectionHandler);

            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, ipAddress, mConnectionHandler);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Sends a string, then an info reply; the stub reads param first, so this order is fixed.
        /// </summary>
        public void GetVersion(System.String param, IInfoReply infoReply)
        {
            /* Determine message size. */
            int bufferSize = 4 /* functionId */ + Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(param); 

            bufferSize += 5 /* Stub Id + Module Id */;
            bufferSize += InfoReplyMarshaller.SizeOf(infoReply);

            global::Ixvera.Proglibs.Ipc2.ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            global::Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_GET_VERSION, mConnectionHandler);

            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(toSend.Writer, param, mConnectionHandler);
            InfoReplyMarshaller.Encode(toSend.Writer, infoReply, mConnectionHandler, mBrokers);

            global::Ixvera.Proglibs.Ipc2.ByteStream reply = mConnectionHandler.Send(toSend, doFlush: true);
            mConnectionHandler.Free(reply);

            System.GC.KeepAlive(infoReply);
            System.GC.KeepAlive(this);
        }
    }
}
