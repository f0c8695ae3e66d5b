// Stand-in for the maker's IPC framework: the local end of an object that lives on the other side.
using System;

namespace Ixvera.Proglibs.Ipc2
{
    public interface IProxy
    {
        Int32 StubId { get; }

        /// <summary>
        /// Gives back every reference this proxy holds to the other side's stub.
        /// </summary>
        void ReleaseReferences();

        void IncreaseReferenceCount();
    }
}
