/*
 * Operations of a server session, each forwarded by ServerSessionProxy as one message and executed
 * on the far side by ServerSessionStub. None of them returns a value; outcomes come back through
 * the IStatusReply or IInfoReply object passed in.
 */
namespace Ixvera.IFace.Fmvli
{
    public interface IServerSession
    {
        void SetFmvlDataPath(System.String path, IStatusReply statusReply);

        void Format(System.String partitionName, IStatusReply statusReply);

        void FormatAll(MfpType mfpType, IStatusReply statusReply);

        void BackupData(System.String dataName, System.String fileName, IStatusReply statusReply);

        void RestoreData(System.String dataName, System.String fileName, IStatusReply statusReply);

        void DownloadFirmware(System.String fileName, IStatusReply statusReply);

        void GetFile(System.String dataName, System.String fileName, IStatusReply statusReply);

        void Reboot(IStatusReply statusReply);

        void Shutdown(IStatusReply statusReply);

        void Info(IInfoReply infoReply);

        void ReaderOn(IStatusReply statusReply);

        void ReaderOff(IStatusReply statusReply);

        /// <summary>
        /// Takes no reply object, so the caller receives no outcome for this operation.
        /// </summary>
        void SetIpAddress(System.String ipAddress);

        void GetVersion(System.String param, IInfoReply infoReply);

    }
}
