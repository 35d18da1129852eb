// Stand-in for the outside namespace ManagedInternal.ErrorStackWrapper.
using System;
using System.Collections.Generic;

namespace ManagedInternal.ErrorStackWrapper
{
    public static class ErrorStack
    {
        public static void Push(string message)
        {
            throw new NotSupportedException();
        }
    }
}
