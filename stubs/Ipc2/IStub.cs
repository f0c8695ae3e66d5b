// Stand-in for the maker's IPC framework: the end that holds a local object for the other side.
using System;

namespace Ixvera.Proglibs.Ipc2
{
    public interface IStub
    {
        Int32 Id { get; }
        Object Key { get; }

        /// <summary>
        /// Handles a request whose stub id has been read; returns the reply.
        /// </summary>
        ByteStream Receive(ByteStream data, ConnectionHandler ch);

        void IncreaseReferenceCount();

        /// <summary>
        /// Returns the references left.
        /// </summary>
        Int32 DecreaseReferenceCount(Int32 amount);
    }
}
