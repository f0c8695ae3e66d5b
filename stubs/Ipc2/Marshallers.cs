// Stand-in for the maker's IPC framework: marshalling of the basic types, little-endian as
// BinaryWriter writes them.
using System;
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
    public static class IntMarshaller
    {
        public static void Encode(BinaryWriter toSend, Int32 value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static Int32 Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadInt32();
        }
    }

    public static class ByteMarshaller
    {
        public static void Encode(BinaryWriter toSend, Byte value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static Byte Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadByte();
        }
    }

    /// <summary>
    /// A string travels as its 4-byte UTF-8 length followed by the UTF-8 bytes.
    /// </summary>
    public static class StringMarshaller
    {
        public static Int32 SizeOf(String value)
        {
            return sizeof(Int32) + Encoding.UTF8.GetByteCount(value);
        }

        public static void Encode(BinaryWriter toSend, String value, ConnectionHandler ch)
        {
            Byte[] bytes = Encoding.UTF8.GetBytes(value);
            toSend.Write(bytes.Length);
            toSend.Write(bytes);
        }

        public static String Decode(BinaryReader data, ConnectionHandler ch)
        {
            return Encoding.UTF8.GetString(data.ReadBytes(data.ReadInt32()));
        }
    }
}
