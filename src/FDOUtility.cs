/*
 * Static helpers for FDO file data stores: they map a file extension to a provider name, build the
 * matching connection string, and open connections. They also look up a class property by name,
 * falling back to inherited properties.
 */
using System;
using System.IO;
using OSGeo.FDO.ClientServices;
using OSGeo.FDO.Common;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Schema;

namespace Autodesk.Map.IM.Exchange.AddData
{
    public class FdoUtility
    {
        private const string ShpProviderName = "OSGeo.SHP";
        private const string SdfProviderName = "OSGeo.SDF";
        private const string ODBCProviderName = "OSGeo.ODBC";
        public const string SQLiteProviderName = "OSGeo.SQLite";
        public const string DwgProviderName = "Autodesk.DesignService";

        /// <summary>
        /// Creates a new instance of FdoUtility.
        /// </summary>
        private FdoUtility() { }

        #region public method

        /// <summary>
        /// The connection manager is disposed after use, but the created connection is returned to
        /// the caller, who owns and must dispose it. Null is returned when the provider cannot
        /// create a connection; an Open failure is thrown.
        /// </summary>
        public static IConnection OpenConnection(string providerName, string connectionString)
        {
            IConnection conn = null;
            using (IConnectionManager connMgr = FeatureAccessManager.GetConnectionManager())
            {
                conn = connMgr.CreateConnection(providerName);
                if (conn == null) return null;

                conn.ConnectionString = connectionString;
                try
                {
                    conn.Open();
                }
                catch
                {
                    // The connection that failed to open is released before the error goes on.
                    conn.Dispose();
                    throw;
                }
            }
            return conn;
        }

        public static string GetProperProviderName(string filePath)
        {
            // Path.GetExtension keeps the leading dot, and every comparison ignores case, so
            // "roads.shp" and "ROADS.SHP" both map to OSGeo.SHP.
            string extension = Path.GetExtension(filePath);
            if (String.Compare(extension, ".SHP", true) == 0)
            {
                return ShpProviderName;
            }
            else if (String.Compare(extension, ".SDF", true) == 0)
            {
                return SdfProviderName;
            }
            else if (String.Compare(extension, ".mdb", true) == 0)
            {
                return ODBCProviderName;
            }
            else if (String.Compare(extension, ".SQLite", true) == 0)
            {
                // Both .SQLite and .idm files are opened with the SQLite provider.
                return SQLiteProviderName;
            }
            else if (String.Compare(extension, ".idm", true) == 0)
            {
                return SQLiteProviderName;
            }
            else if (String.Compare(extension, ".DWG", true) == 0)
            {
                return DwgProviderName;
            }
            else
                return "";
        }

        public static string GenerateConnectionString(string filePath)
        {
            string providerName = GetProperProviderName(filePath);
            return GenerateConnectionString(providerName, filePath);
        }

        public static string GenerateConnectionString(string providerName, string filePath)
        {
            // Provider names also compare without regard to case. Example: OSGeo.SHP with
            // "roads.shp" gives "DefaultFileLocation=roads.shp".
            if (String.Compare(providerName, ShpProviderName, true) == 0)
            {
                return String.Format("DefaultFileLocation={0}", filePath);
            }
            else if (String.Compare(providerName, SdfProviderName, true) == 0)
            {
                return String.Format("File={0}", filePath);
            }
            else if (String.Compare(providerName, ODBCProviderName, true) == 0)
            {
                // The ODBC provider takes a nested driver string, so the file path is wrapped in
                // quotes inside the outer ConnectionString value.
                return
                    "ConnectionString=\"Driver={Microsoft Access Driver (*.mdb)};DBQ=" +
                    filePath + "\";GenerateDefaultGeometryProperty=false";
            }
            else if (String.Compare(providerName, SQLiteProviderName, true) == 0)
            {
                return String.Format("File={0};UseFdoMetadata={1};", filePath, "TRUE");
            }
            else if (String.Compare(providerName, DwgProviderName, true) == 0)
            {
                return String.Format("File={0};ReadOnly=TRUE", filePath);
            }
            // Unknown providers get an empty string.
            return "";
        }

        /// <summary>
        /// Returns a class property with the given name.
        /// </summary>
        /// <param name="propertyName">The name of the property (NOT THE DISPLAY NAME!), this parameter cannot be null</param>
        /// <returns>Returns the property with the given name, or null if the class doesn't have the specified property. </returns>
        public static PropertyDefinition GetClassProperty(ClassDefinition classDef, string propertyName)
        {
            PropertyDefinition neededProperty = null;
            // A null or empty name returns null without touching classDef; classDef itself has to
            // be non-null.
            if (!String.IsNullOrEmpty(propertyName))
            {
                if (classDef.Properties.Contains(propertyName))
                {
                    neededProperty = classDef.Properties[propertyName];
                }
                else
                {
                    // the property could be from a base class
                    ReadOnlyPropertyDefinitionCollection properties = classDef.GetBaseProperties();
                    // Base properties are matched by ordinal, case-sensitive name, and the first
                    // match wins.
                    foreach (PropertyDefinition def in properties)
                    {
                        if (def.Name == propertyName)
                        {
                            neededProperty = def;
                            break;
                        }
                    }
                }
            }
            return neededProperty;
        }
        #endregion
    }
}
