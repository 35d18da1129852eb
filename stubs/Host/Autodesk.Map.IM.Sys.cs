// Stand-in for the outside namespace Autodesk.Map.IM.Sys.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Sys
{
    // The host's local system store; the database stand-in keeps nothing in it.
    public class LocalSysConnection
    {

    }

    public class LocalSysConnectionManager
    {
        private static readonly LocalSysConnectionManager instance = new LocalSysConnectionManager();

        private readonly LocalSysConnection localSysConnection = new LocalSysConnection();

        public static LocalSysConnectionManager Instance
        {
            get { return instance; }
        }

        public LocalSysConnection LocalSysConnection
        {
            get { return this.localSysConnection; }
        }
    }
}
