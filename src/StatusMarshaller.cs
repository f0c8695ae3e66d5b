namespace Ixvera.IFace.Fmvli
{
    /// <summary>
    /// This class describes marshalling for values of Status type.
    /// </summary>
    public static class StatusMarshaller
    {
        /// <summary>
        /// Always 4 bytes, the int written by Encode.
        /// </summary>
        public static int SizeOf(Status value)
        {
            return 4; // bytes
        }

        public static void Encode(System.IO.BinaryWriter toSend, Status value, global::Ixvera.Proglibs.Ipc2.ConnectionHandler ch)
        {
            toSend.Write((int)value);
        }

        /// <summary>
        /// Any int is accepted; values outside the enum are passed on as is.
        /// </summary>
        public static Status Decode(System.IO.BinaryReader data, global::Ixvera.Proglibs.Ipc2.ConnectionHandler ch)
        {
            return (Status)data.ReadInt32();
        }
    }
}
