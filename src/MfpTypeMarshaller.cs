namespace Ixvera.IFace.Fmvli
{
    /// <summary>
    /// This class describes marshalling for values of MfpType type.
    /// </summary>
    public static class MfpTypeMarshaller
    {
        /// <summary>
        /// Fixed 4 bytes whatever the value, matching the int written below.
        /// </summary>
        public static int SizeOf(MfpType value)
        {
            return 4; // bytes
        }

        public static void Encode(System.IO.BinaryWriter toSend, MfpType value, global::Ixvera.Proglibs.Ipc2.ConnectionHandler ch)
        {
            toSend.Write((int)value);
        }

        /// <summary>
        /// No range check, so an unknown number becomes an unnamed MfpType value.
        /// </summary>
        public static MfpType Decode(System.IO.BinaryReader data, global::Ixvera.Proglibs.Ipc2.ConnectionHandler ch)
        {
            return (MfpType)data.ReadInt32();
        }
    }
}
