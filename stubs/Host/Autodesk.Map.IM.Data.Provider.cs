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
            get { return string.IsNullOrEmpty(this.FilePath) ? this.FilePath : Path.GetFileName(this.FilePath); }
        }

        // The database file that FullConnectionString names (`Data Source=<file>;Version=3`).
        internal string FilePath
        {
            get
            {
                if (this.FullConnectionString == null)
                {
                    return null;
                }

                foreach (string part in this.FullConnectionString.Split(';'))
                {
                    int equals = part.IndexOf('=');
                    if (equals > 0 && part.Substring(0, equals).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    {
                        return part.Substring(equals + 1).Trim();
                    }
                }

                return null;
            }
        }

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
