// Stand-in for the FMVL server, the device side, which is not part of this project: it prints each
// call and reports Status.Ok, and does none of the device's work.
using System;
using System.Threading;
using Ixvera.IFace.Fmvli;

namespace Ixvera.Stubs.FmvlServer
{
    /// <summary>
    /// Serves until standard input closes or Ctrl+C; --allow-remote serves other machines too.
    /// </summary>
    public static class Program
    {
        public static void Main(String[] args)
        {
            FmvlConnector.RegisterServer(new Server(), Array.IndexOf(args, "--allow-remote") >= 0);
            Console.WriteLine("FMVL stand-in server ready");
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            Thread input = new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            });
            input.IsBackground = true;
            input.Start();
            stop.Wait();
            FmvlConnector.UnregisterServer();
        }
    }

    internal class Server : IFmvl
    {
        public IServerSession RegisterClient(String clientName)
        {
            Console.WriteLine(clientName + ": RegisterClient");
            return new Session(clientName);
        }
    }

    /// <summary>
    /// Keeps what the client set, and reports it through Info.
    /// </summary>
    internal class Session : IServerSession
    {
        public Session(String clientName)
        {
            mClientName = clientName;
        }

        public void SetFmvlDataPath(String path, IStatusReply statusReply)
        {
            mDataPath = path;
            Report("SetFmvlDataPath(" + path + ")", statusReply);
        }

        public void Format(String partitionName, IStatusReply statusReply) => Report("Format(" + partitionName + ")", statusReply);
        public void FormatAll(MfpType mfpType, IStatusReply statusReply) => Report("FormatAll(" + mfpType + ")", statusReply);
        public void BackupData(String dataName, String fileName, IStatusReply statusReply) => Report("BackupData(" + dataName + ", " + fileName + ")", statusReply);
        public void RestoreData(String dataName, String fileName, IStatusReply statusReply) => Report("RestoreData(" + dataName + ", " + fileName + ")", statusReply);
        public void DownloadFirmware(String fileName, IStatusReply statusReply) => Report("DownloadFirmware(" + fileName + ")", statusReply);
        public void GetFile(String dataName, String fileName, IStatusReply statusReply) => Report("GetFile(" + dataName + ", " + fileName + ")", statusReply);
        public void Reboot(IStatusReply statusReply) => Report("Reboot()", statusReply);
        public void Shutdown(IStatusReply statusReply) => Report("Shutdown()", statusReply);

        public void ReaderOn(IStatusReply statusReply)
        {
            mReaderOn = true;
            Report("ReaderOn()", statusReply);
        }

        public void ReaderOff(IStatusReply statusReply)
        {
            mReaderOn = false;
            Report("ReaderOff()", statusReply);
        }

        public void SetIpAddress(String ipAddress)
        {
            mIpAddress = ipAddress;
            Console.WriteLine(mClientName + ": SetIpAddress(" + ipAddress + ")");
        }

        public void Info(IInfoReply infoReply)
        {
            Console.WriteLine(mClientName + ": Info()");
            infoReply.ReportInfo("data path " + mDataPath + ", ip address " + mIpAddress + ", reader " + (mReaderOn ? "on" : "off"));
        }

        public void GetVersion(String param, IInfoReply infoReply)
        {
            Console.WriteLine(mClientName + ": GetVersion(" + param + ")");
            infoReply.ReportInfo(param + ": " + VERSION);
        }

        private void Report(String call, IStatusReply statusReply)
        {
            Console.WriteLine(mClientName + ": " + call);
            statusReply.ReportStatus(Status.Ok);
        }

        private const String VERSION = "1.1.0";
        private readonly String mClientName;
        private String mDataPath;
        private String mIpAddress;
        private bool mReaderOn;
    }
}
