/*
 * Server-side counterpart of ServerSessionProxy: it holds the real IServerSession and turns each
 * incoming request back into a call on it. Receive reads the module id and function id and decodes
 * the arguments in the order the proxy wrote them. It then frees the request, invokes the instance
 * and returns an empty reply. REMOVE_REF requests instead lower the stub's reference count through
 * the connection handler, using the amount the proxy accumulated.
 */
using System;

namespace Ixvera.IFace.Fmvli
{
    /// <summary>
    /// Built by the broker from ServerSessionMarshaller.Encode on the server, which writes its Id
    /// so clients can address it.
    /// </summary>
    internal class ServerSessionStub : global::Ixvera.Proglibs.Ipc2.IStub
    {
        private readonly byte mModuleId;

        private readonly global::Ixvera.Proglibs.Ipc2.ConnectionHandler mConnection;
        /// <summary>
        /// Used to decode reply callbacks in a request into IStatusReply or IInfoReply objects.
        /// </summary>
        private readonly IInterfaceBrokers mBrokers;

        /** The object this stubs represents. */
        internal IServerSession Instance { get; }
        /// <summary>
        /// The number proxies send as StubId at the start of each request.
        /// </summary>
        public int Id { get; }
        public object Key { get; }
        /// <summary>
        /// Starts at 1, like the proxy's own count; DecreaseReferenceCount asserts it never drops
        /// below zero.
        /// </summary>
        private int mReferenceCount = 1;

        internal ServerSessionStub(object key, int id, global::Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance)
        {
            mModuleId = ch.GetModuleId("fmvli");
            this.Key = key;
            this.Id = id;
            mConnection = ch;
            mBrokers = brokers;
            this.Instance = instance;
        }

        public bool LogCall(int methodId)
        {
            return true;
        }

        /// <summary>
        /// Returns null only when the function number has no case here; every handled case returns
        /// a zero-length buffer from ch.Allocate.
        /// </summary>
        public global::Ixvera.Proglibs.Ipc2.ByteStream Receive(global::Ixvera.Proglibs.Ipc2.ByteStream data, global::Ixvera.Proglibs.Ipc2.ConnectionHandler ch)
        {
            global::Ixvera.Proglibs.Ipc2.ByteStream result = null;
            // Consumes the module id byte that precedes the function id; the value is read only to
            // advance the stream.
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Decode(data.Reader, ch);
            System.Int32 functionNumber = Ixvera.Proglibs.Ipc2.IntMarshaller.Decode(data.Reader, ch);
            // Any int converts to FunctionID, so numbers outside this stub's cases, including the
            // non-session ones, land in default.
            FunctionID funcId = (FunctionID) functionNumber;

            switch (funcId)
            {
                case FunctionID.SERVERSESSION__REMOVE_REF:
                {
                    // The amount is the proxy's accumulated reference count, for example 3 after
                    // two increments.
                    System.Int32 amount = Ixvera.Proglibs.Ipc2.IntMarshaller.Decode(data.Reader, ch);
                    
                    
                    DecreaseReferenceCountLocked(amount);

                    result = ch.Allocate(0);

                    ch.Free(data);
                    break;
                }
                case FunctionID.SERVERSESSION_SET_FMVL_DATA_PATH:
                {
                    // Arguments must be decoded in exactly the order the proxy encoded them: path,
                    // then the status reply.
                    System.String path = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    // Freed once every argument is decoded and before the instance runs, so the
                    // request buffer is not held during the call. The reader belongs to this
                    // buffer, so every decode has to come before this point.
                    ch.Free(data);

                    // Runs synchronously inside Receive with no try block, so an exception from
                    // the instance leaves Receive before a reply is allocated.
                    Instance.SetFmvlDataPath(path, statusReply);

                    // The empty reply is created only after the instance method has returned.
                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_FORMAT:
                {
                    System.String partitionName = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.Format(partitionName, statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_FORMAT_ALL:
                {
                    // The int32 is cast without a range check, so an unknown number arrives as an
                    // undefined MfpType value.
                    MfpType mfpType = MfpTypeMarshaller.Decode(data.Reader, ch);
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.FormatAll(mfpType, statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_BACKUP_DATA:
                {
                    // dataName is read before fileName, matching the proxy's write order.
                    System.String dataName = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    System.String fileName = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.BackupData(dataName, fileName, statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_RESTORE_DATA:
                {
                    System.String dataName = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    System.String fileName = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.RestoreData(dataName, fileName, statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_DOWNLOAD_FIRMWARE:
                {
                    System.String fileName = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.DownloadFirmware(fileName, statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_GET_FILE:
                {
                    System.String dataName = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    System.String fileName = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.GetFile(dataName, fileName, statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_REBOOT:
                {
                    // Only the callback follows the function id for Reboot.
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.Reboot(statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_SHUTDOWN:
                {
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.Shutdown(statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_INFO:
                {
                    // Decoded with InfoReplyMarshaller, matching the proxy's Info encoding.
                    IInfoReply infoReply = InfoReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.Info(infoReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_READER_ON:
                {
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.ReaderOn(statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_READER_OFF:
                {
                    IStatusReply statusReply = StatusReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.ReaderOff(statusReply);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_SET_IP_ADDRESS:
                {
                    // No callback is sent for SetIpAddress, so only the string is decoded.
                    System.String ipAddress = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);


                    ch.Free(data);

                    Instance.SetIpAddress(ipAddress);

                    result = ch.Allocate(0);

                    break;
                }
                case FunctionID.SERVERSESSION_GET_VERSION:
                {
                    // param precedes the info reply, as the proxy writes them.
                    System.String param = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(data.Reader, ch);
                    IInfoReply infoReply = InfoReplyMarshaller.Decode(data.Reader, ch, mBrokers);


                    ch.Free(data);

                    Instance.GetVersion(param, infoReply);

                    result = ch.Allocate(0);

                    break;
                }
                // Reached for numbers without a case here, such as FMVL_REGISTER_CLIENT; Fatal
                // receives the raw number, and result stays null.
                default:
                    Ixvera.Proglibs.Dus.Dus.Fatal($"Unsupported method: {functionNumber}");
                    break;
            }

            return result;
        }

        /// <summary>
        /// Adds one reference to the count that DecreaseReferenceCount later lowers.
        /// </summary>
        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        /// <summary>
        /// Subtracts amount, asserts the result is not negative and returns it. Example: with count
        /// 3, amount 3 returns 0, while amount 4 gives -1 and trips the assert.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Ixvera.Proglibs.Dus.Dus.Assert(mReferenceCount >= 0, "Negative reference count");

            return mReferenceCount;
        }

        /// <summary>
        /// Passes this stub, the amount and the IServerSession type to the connection handler
        /// instead of changing the count itself.
        /// </summary>
        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IServerSession));
        }
    }
}
