// Stand-in for the outside namespace Autodesk.Map.IM.Data.Provider.
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Map.IM.Data.Provider
{
    public class ConnectionIdentifier
    {
        public string FullConnectionString { get; set; }

        public string SafeConnectionString
        {
            get { return this.FilePath; }
        }

        public string ShortConnectionString
        {
            get { return Path.GetFileName(this.FilePath); }
        }

        // The database file that FullConnectionString names (`Data Source=<file>;Version=3`).
        internal string FilePath
        {
            get { return OSGeo.FDO.Connections.IConnectionImp.GetProperty(this.FullConnectionString, "Data Source"); }
        }

        /// <summary>
        /// Only the SQLite provider type is known to this stub, and any other type throws
        /// NotSupportedException, whereas the host also connects to other databases such as Oracle.
        /// </summary>
        public static ConnectionIdentifier Create(string providerType)
        {
            if (string.Equals(providerType, "SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return new SQLite();
            }

            throw new NotSupportedException("Unknown database provider type: " + providerType);
        }

        public class SQLite : ConnectionIdentifier
        {

        }
    }
}
