// Stand-in for the outside namespace Autodesk.Map.IM.Data.Provider.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Data.Provider
{
    public class ConnectionIdentifier
    {
        public string FullConnectionString { get; set; }

        public string SafeConnectionString { get { throw new NotSupportedException(); } }

        public string ShortConnectionString { get { throw new NotSupportedException(); } }

        public static ConnectionIdentifier Create(string providerType)
        {
            throw new NotSupportedException();
        }

        public class SQLite : ConnectionIdentifier
        {

        }
    }
}
