// Stand-in for the maker's IPC framework: its diagnostics part, whose failures throw.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        /// <summary>
        /// Throws with the message when the condition is false.
        /// </summary>
        public static void Assert(bool condition, String message)
        {
            if (!condition)
            {
                Fatal(message);
            }
        }

        public static void Fatal(String message)
        {
            throw new InvalidOperationException(message);
        }
    }
}
