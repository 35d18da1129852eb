// Stand-in for the outside namespace ManagedInternal.ErrorStackWrapper.
using System;
using System.Collections.Generic;

namespace ManagedInternal.ErrorStackWrapper
{
    public static class ErrorStack
    {
        // The pushed messages, the latest last.
        internal static readonly List<string> Messages = new List<string>();

        public static void Push(string message)
        {
            lock (Messages)
            {
                Messages.Add(message);
            }
        }
    }
}
