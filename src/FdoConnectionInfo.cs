/*
 * Describes one FDO data store by provider name and connection string. It lazily opens the
 * connection and caches it, and lazily describes the schema collection and caches that too, both
 * in a private ConnectionCache. SchemaList, the identifier strings and DeleteEmptyFeatureClass all
 * go through the Connection getter, so reading any of them may open the connection. Assigning
 * Connection or calling ClearCache disposes the cached objects, and the next read rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Map.IM.Collections.Generic;
using OSGeo.FDO.Commands.Schema;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Schema;

namespace Autodesk.Map.IM.Exchange.AddData
{
    public class FdoConnectionInfo
    {
        public FdoConnectionInfo()
        {
            // A null cache means nothing has been opened or described yet.
            CachedInfo = null;
            Dictionary = new HashMap<string, string>();
        }

        /// <summary>
        /// Read only when the connection is opened; changing it while a connection is cached has no
        /// effect until the cache is cleared or the connection is replaced.
        /// </summary>
        public string ConnectionString { get; set; }

        public string ProviderName { get; set; }

        /// <summary>
        /// This string is used during the Undo process to differentiate connections.
        /// There may be situations where duplicate ConnectionId may be generated for (
        /// for data sources with same provider but different file names).
        /// We are centralizing this logic here.
        /// </summary>
        public string SafeConnectionString
        {
            get
            {
                // Without a connection or connection properties, every call returns a new random
                // GUID, so two such values never match.
                if (Connection == null
                    || Connection.ConnectionInfo == null
                    || Connection.ConnectionInfo.ConnectionProperties == null
                    || Connection.ConnectionInfo.ConnectionProperties.PropertyNames == null
                    || Connection.ConnectionInfo.ConnectionProperties.PropertyNames.Length == 0)
                    return Guid.NewGuid().ToString();

                //fdo connection
                IConnectionInfo connectionInfo = Connection.ConnectionInfo;
                StringBuilder builder = new StringBuilder();
                // Protected properties are left out, and null values are written as empty.
                // Example: File=a.sdf and ReadOnly=FALSE give "File=a.sdf;ReadOnly=FALSE" once the
                // trailing semicolon is removed.
                foreach (string key in connectionInfo.ConnectionProperties.PropertyNames)
                {
                    if (connectionInfo.ConnectionProperties.IsPropertyProtected(key)) continue;

                    string propVal = connectionInfo.ConnectionProperties.GetProperty(key);
                    builder.Append(string.Format("{0}={1};", key, propVal ?? string.Empty));
                }
                if (builder.Length > 0)
                {
                    //remove this last ";" from the builder
                    builder.Remove(builder.Length - 1, 1);
                }
                else
                    return Guid.NewGuid().ToString();
                return builder.ToString();
            }
        }

        public string ConnectionId
        {
            get
            {
                // Like SafeConnectionString, this falls back to a fresh GUID when there are no
                // connection properties.
                if (Connection == null
                    || Connection.ConnectionInfo == null
                    || Connection.ConnectionInfo.ConnectionProperties == null
                    || Connection.ConnectionInfo.ConnectionProperties.PropertyNames == null
                    || Connection.ConnectionInfo.ConnectionProperties.PropertyNames.Length == 0)
                    return Guid.NewGuid().ToString();

                //fdo connection
                IConnectionInfo connectionInfo = Connection.ConnectionInfo;
                StringBuilder builder = new StringBuilder();
                // Starts with "provider-version-" and appends the hash codes of each unprotected
                // key and value with no separators; a null value adds only its key's hash.
                builder.Append(string.Format("{0}-{1}-", connectionInfo.ProviderName,
                                             connectionInfo.ProviderVersion));
                foreach (string key in connectionInfo.ConnectionProperties.PropertyNames)
                {
                    if (connectionInfo.ConnectionProperties.IsPropertyProtected(key))
                        continue;

                    // String hash codes are not guaranteed to match across processes or runtime
                    // versions, so the id compares reliably only within one process.
                    builder.Append(key.GetHashCode().ToString());
                    string propVal = connectionInfo.ConnectionProperties.GetProperty(key);
                    if (propVal != null)
                    {
                        builder.Append(propVal.GetHashCode()
                                           .ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                return builder.ToString();
            }
        }

        public HashMap<string, string> Dictionary { get; private set; }

        /// <summary>
        /// Caching information for connection and schema.
        /// </summary>
        private ConnectionCache CachedInfo
        {
            get;
            set;
        }

        public FeatureSchemaCollection SchemaList
        {
            get
            {
                // The cached schemas are returned as long as they are non-null; a null result is
                // cached as null, so the next read describes again.
                if (CachedInfo != null && CachedInfo.Schemas != null)
                {
                    return CachedInfo.Schemas;
                }

                IConnection connection = Connection;
                if (connection == null)
                {
                    return null;
                }

                using (IDescribeSchema command = connection.CreateCommand(OSGeo.FDO.Commands.CommandType.DescribeSchema) as IDescribeSchema)
                {
                    if (command == null)
                    {
                        // Returns null without caching when the provider offers no DescribeSchema
                        // command.
                        return null;
                    }
                    FeatureSchemaCollection fdoSchemas = null;
                    try
                    {
                        fdoSchemas = command.Execute();
                    }
                    catch (System.Exception)
                    {
                        // A failed describe is retried once with a new command; if the retry
                        // throws too, the exception reaches the caller.
                        using (IDescribeSchema tmpCmd = connection.CreateCommand(OSGeo.FDO.Commands.CommandType.DescribeSchema) as IDescribeSchema)
                        {
                            if (tmpCmd != null)
                            {
                                fdoSchemas = tmpCmd.Execute();
                            }
                        }
                    }

                    if (CachedInfo == null)
                    {
                        this.CachedInfo = new ConnectionCache();
                    }
                    CachedInfo.Schemas = fdoSchemas;

                    return fdoSchemas;
                }
            }
        }

        public IConnection Connection
        {
            get
            {
                // Returns the cached connection when there is one, otherwise opens a new
                // connection and caches it.
                if (CachedInfo != null && CachedInfo.Connection != null)
                {
                    return CachedInfo.Connection;
                }

                IConnection conn = null;
                try
                {
                    // When the provider cannot create a connection this stores null, so the next
                    // read tries to open again.
                    conn = FdoUtility.OpenConnection(ProviderName, ConnectionString);
                    if (CachedInfo == null)
                    {
                        this.CachedInfo = new ConnectionCache();
                    }
                    CachedInfo.Connection = conn;
                    return conn;
                }
                catch
                {
                    // Any failure to open is turned into a null return instead of an exception.
                    if (conn != null)
                        conn.Dispose();
                    return null;
                }
            }
            set
            {
                if (CachedInfo == null)
                {
                    this.CachedInfo = new ConnectionCache();
                }
                // Assigning the instance already cached does nothing. Otherwise the old schemas
                // are disposed, the old connection is closed if open and then disposed, and the
                // new value, which may be null, is stored.
                if (value != CachedInfo.Connection)
                {
                    if (CachedInfo.Connection != null)
                    {
                        if (CachedInfo.Schemas != null)
                        {
                            CachedInfo.Schemas.Dispose();
                            CachedInfo.Schemas = null;
                        }
                        if (CachedInfo.Connection.ConnectionState == ConnectionState.ConnectionState_Open)
                        {
                            CachedInfo.Connection.Close();
                        }
                        CachedInfo.Connection.Dispose();
                        CachedInfo.Connection = null;
                    }

                    CachedInfo.Connection = value;
                }
            }
        }

        internal void ClearCache()
        {
            // Disposes the schemas before the connection they came from and drops the cache, so
            // the next read reopens both; exceptions during disposal are swallowed.
            if (CachedInfo != null)
            {
                try
                {
                    if (CachedInfo.Schemas != null)
                    {
                        CachedInfo.Schemas.Dispose();
                        CachedInfo.Schemas = null;
                    }
                    if (CachedInfo.Connection != null)
                    {
                        CachedInfo.Connection.Dispose();
                        CachedInfo.Connection = null;
                    }
                    CachedInfo = null;
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Edits the given collection in place and uses Connection to query each class. A class is
        /// removed if it is abstract, has no properties, has a select that throws or cannot be
        /// created, or returns no first row.
        /// </summary>
        internal void DeleteEmptyFeatureClass(FeatureSchemaCollection fdoSchemas)
        {
            //Remove those classes which have no properties, are abstract or don't have any features,
            // from the schema mapping
            IConnection connection = Connection;

            foreach (FeatureSchema fdoSchema in fdoSchemas)
            {
                // Walks backwards so RemoveAt never shifts a class that has not been visited yet.
                for (int i = fdoSchema.Classes.Count - 1; i >= 0; --i)
                {
                    ClassCollection classCol = fdoSchema.Classes;
                    ClassDefinition classDef = classCol[i];
                    PropertyDefinitionCollection propDefColl = classDef.Properties;
                    if (classDef.IsAbstract || propDefColl.Count == 0)
                    {
                        fdoSchema.Classes.RemoveAt(i);
                        continue;
                    }
                    // For data stores that have FDO restrictions (like .shp which is limited to
                    // one geometric property per class), if a class has a geometric and
                    // a non-geometric property, the class will describe FDO restrictions and thus
                    // might not actually exist on the datastore. Query these classes and remove
                    // them from the result list if they don't actually exist on the datastore
                    string className = classDef.QualifiedName;
                    using (OSGeo.FDO.Commands.Feature.ISelect selectCmd = connection.CreateCommand(OSGeo.FDO.Commands.CommandType.Select) as OSGeo.FDO.Commands.Feature.ISelect)
                    {
                        // Starts true, so every path that does not read a row ends in removal
                        // through the finally.
                        bool removeClass = true;
                        try
                        {
                            if (selectCmd != null)
                            {
                                selectCmd.FeatureClassName = new OSGeo.FDO.Expression.Identifier(className);
                                using (OSGeo.FDO.Commands.Feature.IFeatureReader rdr = selectCmd.Execute())
                                {
                                    // Only the first row is read; one feature is enough to keep
                                    // the class.
                                    if (rdr.ReadNext())
                                    {
                                        removeClass = false;
                                    }
                                    rdr.Close();
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            //if query fails for any reason it may mean that this class still contains some
                            //unwanted metadata in the attribute definitions. For example question marks appended to geometry
                            //property names for certain object properties with FDO SHP and FDO SDF. continue to query classes
                            // in the list. if there are further errors, they'll be handled by the caller of this function.
                        }
                        finally
                        {
                            if (removeClass)
                            {
                                fdoSchema.Classes.RemoveAt(i);
                            }
                        }

                    }
                }
            }
        }
    }
}
