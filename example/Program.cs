using System;
using System.Threading;
using Ixvera.IFace.Fmvli;

namespace Ixvera.Example
{
    /// <summary>
    /// Connects to the FMVL server on the host of the first argument, else on this machine, makes
    /// a few calls and prints each status and text as it arrives.
    /// </summary>
    public static class Program
    {
        public static void Main(String[] args)
        {
            IFmvl fmvl = FmvlConnector.Connect(args.Length > 0 ? args[0] : null);
            IServerSession session = fmvl.RegisterClient("example");
            Replies replies = new Replies(4);
            session.SetFmvlDataPath("/var/fmvl", replies);
            session.Format("data", replies);
            session.GetVersion("example", replies);
            session.Info(replies);
            if (!replies.Arrived.Wait(TimeSpan.FromSeconds(10)))
            {
                Console.WriteLine("Not every reply arrived");
            }
            FmvlConnector.Disconnect(fmvl);
        }
    }

    internal class Replies : IStatusReply, IInfoReply
    {
        public Replies(Int32 expected)
        {
            Arrived = new CountdownEvent(expected);
        }

        public CountdownEvent Arrived { get; }

        public void ReportStatus(Status status)
        {
            Console.WriteLine("status: " + status);
            Arrived.Signal();
        }

        public void ReportInfo(String info)
        {
            Console.WriteLine("info: " + info);
            Arrived.Signal();
        }
    }
}
