// Stand-in for the maker's IPC framework: the buffer a message is written to or read from.
using System;
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
    public class ByteStream
    {
        internal ByteStream(MemoryStream buffer)
        {
            mBuffer = buffer;
            Writer = new BinaryWriter(buffer);
            Reader = new BinaryReader(buffer);
        }

        public BinaryWriter Writer { get; }
        public BinaryReader Reader { get; }

        internal Byte[] ToArray()
        {
            return mBuffer.ToArray();
        }

        private readonly MemoryStream mBuffer;
    }
}
