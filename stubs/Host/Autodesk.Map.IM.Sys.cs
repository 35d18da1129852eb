// Stand-in for the outside namespace Autodesk.Map.IM.Sys.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Sys
{
    public class LocalSysConnection
    {

    }

    public class LocalSysConnectionManager
    {
        public static LocalSysConnectionManager Instance { get { throw new NotSupportedException(); } }

        public LocalSysConnection LocalSysConnection { get { throw new NotSupportedException(); } }
    }
}
