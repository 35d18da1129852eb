// Stand-in for the outside namespace ManagedInternal.
using System;
using System.Collections.Generic;

namespace ManagedInternal
{
    public static class DwgEnablerHelper
    {


        public static class DwgEnabler
        {
            // The provider of the connections the enabler makes. Reading drawings needs the CAD
            // system, so here a drawing file is a SQLite file with a table per layer, served by
            // the SQLite store under this provider name.
            internal const string ProviderName = "Autodesk.DesignService";

            // The handles given out and not yet taken over by a connection.
            private static readonly HashSet<long> Handles = new HashSet<long>();

            private static long lastHandle;

            // Gives the handle of a new drawing connection, for IConnectionImp(IntPtr, bool).
            public static long CreateFdoConnection()
            {
                lock (Handles)
                {
                    long handle = ++lastHandle;
                    Handles.Add(handle);
                    return handle;
                }
            }

            // Checks a handle for a connection wrapping it and gives its provider; a connection
            // that owns the handle (autoDelete) releases it.
            internal static string TakeHandle(IntPtr handle, bool autoDelete)
            {
                lock (Handles)
                {
                    if (!Handles.Contains(handle.ToInt64()))
                    {
                        throw new ArgumentException("Not a drawing connection handle.", "handle");
                    }
                    if (autoDelete)
                    {
                        Handles.Remove(handle.ToInt64());
                    }
                    return ProviderName;
                }
            }
        }
    }

    public static class UserDefinedFunctionsHelper
    {


        public static class UserFunctions
        {
            public static void RegisterFunctions()
            {
                throw new NotSupportedException();
            }
        }
    }
}
