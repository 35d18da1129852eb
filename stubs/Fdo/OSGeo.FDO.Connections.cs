// Stand-in for the outside namespace OSGeo.FDO.Connections.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Commands.Feature;
using OSGeo.FDO.Commands.Schema;
using OSGeo.FDO.Commands.SpatialContext;
using OSGeo.FDO.Connections.Capabilities;

namespace OSGeo.FDO.Connections
{
    /// <summary>
    /// Connections serve every provider from one SQLite file named by the File property, and that
    /// includes the drawing enabler's provider. The file is opened read-write unless ReadOnly=TRUE,
    /// and without pooling. ConnectionState has only Closed and Open here, where FDO also has Busy
    /// and Pending. Commands share the connection's SQLite handle and join the Transaction property
    /// while it is set. ReadRowIds and Update read whole tables and filter rows in memory, while
    /// Insert writes one row directly. Capabilities are fixed, with SELECT DISTINCT always
    /// supported, and only Password counts as a protected property.
    /// </summary>
    public enum ConnectionState
    {
        ConnectionState_Closed,
        ConnectionState_Open,
    }

    public interface IConnection : IDisposable
    {
        ICommandCapabilities CommandCapabilities { get; }

        IConnectionInfo ConnectionInfo { get; }

        OSGeo.FDO.Connections.ConnectionState ConnectionState { get; }

        string ConnectionString { get; set; }

        void Close();

        ICommand CreateCommand(CommandType commandType);

        void Flush();

        void Open();
    }

    // A connection to a SQLite file named by the connection string's File property.
    public class IConnectionImp : OSGeo.FDO.Connections.IConnection
    {
        internal const string Provider = "OSGeo.SQLite";
        internal const string Version = "1.0";

        private SqliteConnection sqlite;

        // The provider the connection serves its file for.
        private readonly string provider = Provider;

        internal IConnectionImp()
        {
        }

        // A connection of the drawing enabler, by its handle (taken over with autoDelete): the
        // drawing file is served through this same SQLite store, under the enabler's provider.
        internal IConnectionImp(IntPtr handle, bool autoDelete)
        {
            this.provider = ManagedInternal.DwgEnablerHelper.DwgEnabler.TakeHandle(handle, autoDelete);
        }

        // The stand-in's own access to the store, for the other stand-ins (host database, exchange
        // and sync engines). Rows are keyed by column name without case; geometry values are WKB.
        internal Microsoft.Data.Sqlite.SqliteConnection Sqlite
        {
            get
            {
                if (this.sqlite == null)
                {
                    throw new InvalidOperationException("The connection is not open.");
                }
                return this.sqlite;
            }
        }

        // The transaction that every command of this connection joins while it is set.
        internal Microsoft.Data.Sqlite.SqliteTransaction Transaction { get; set; }

        // A command on the SQLite connection that joins the transaction while it is open.
        internal SqliteCommand NewCommand(string sql)
        {
            SqliteCommand command = this.Sqlite.CreateCommand();
            command.CommandText = sql;
            if (this.Transaction != null && this.Transaction.Connection != null)
            {
                command.Transaction = this.Transaction;
            }
            return command;
        }

        internal List<Dictionary<string, object>> ReadRows(string className, OSGeo.FDO.Filter.Filter filter)
        {
            return ReadRowIds(SqliteStore.TableName(className), filter).Select(r => r.Value).ToList();
        }

        // The rows of a table (or just the given columns), each with its row id, that pass the filter.
        // The table's columns are read unless the caller has read them already.
        internal List<KeyValuePair<long, Dictionary<string, object>>> ReadRowIds(string table, OSGeo.FDO.Filter.Filter filter, IList<string> columnNames = null, bool distinct = false, List<SqliteColumn> columns = null)
        {
            columns = columns ?? SqliteStore.Columns(this, table);
            List<SqliteColumn> selected = columns;
            if (columnNames != null && columnNames.Count > 0)
            {
                selected = columnNames.Select(n => columns.Find(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase))
                    ?? throw new OSGeo.FDO.Common.Exception(string.Format("There is no property {0} in {1}.", n, table))).ToList();
            }
            string list = string.Join(", ", selected.Select(c => SqliteStore.Quote(c.Name)));
            string sql = distinct
                ? string.Format("SELECT DISTINCT 0, {0} FROM {1}", list, SqliteStore.Quote(table))
                : string.Format("SELECT rowid, {0} FROM {1}", list, SqliteStore.Quote(table));
            List<KeyValuePair<long, Dictionary<string, object>>> rows = new List<KeyValuePair<long, Dictionary<string, object>>>();
            using (SqliteCommand command = NewCommand(sql))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < selected.Count; i++)
                    {
                        row[selected[i].Name] = SqliteStore.FromStore(reader.GetValue(i + 1), selected[i]);
                    }
                    if (filter == null || OSGeo.FDO.Expression.ExpressionEngine.Matches(filter, row))
                    {
                        rows.Add(new KeyValuePair<long, Dictionary<string, object>>(reader.GetInt64(0), row));
                    }
                }
            }
            return rows;
        }

        // Inserts a row and gives its row id, which is the identity of an INTEGER PRIMARY KEY.
        internal long Insert(string className, IDictionary<string, object> values)
        {
            string table = SqliteStore.Quote(SqliteStore.TableName(className));
            string sql = values.Count == 0
                ? string.Format("INSERT INTO {0} DEFAULT VALUES", table)
                : string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table,
                    string.Join(", ", values.Keys.Select(SqliteStore.Quote)),
                    string.Join(", ", Enumerable.Range(0, values.Count).Select(i => "$p" + i)));
            using (SqliteCommand command = NewCommand(sql))
            {
                AddParameters(command, values.Values);
                command.ExecuteNonQuery();
            }
            using (SqliteCommand command = NewCommand("SELECT last_insert_rowid()"))
            {
                return (long)command.ExecuteScalar();
            }
        }

        internal int Update(string className, IDictionary<string, object> values, OSGeo.FDO.Filter.Filter filter)
        {
            if (values.Count == 0)
            {
                return 0;
            }
            string table = SqliteStore.TableName(className);
            string sql = string.Format("UPDATE {0} SET {1} WHERE rowid = $rowid", SqliteStore.Quote(table),
                string.Join(", ", values.Keys.Select((k, i) => SqliteStore.Quote(k) + " = $p" + i)));
            // The statement runs once for each row that passes the filter (every row when it is null).
            List<KeyValuePair<long, Dictionary<string, object>>> rows = ReadRowIds(table, filter);
            int count = 0;
            using (SqliteCommand command = NewCommand(sql))
            {
                AddParameters(command, values.Values);
                SqliteParameter rowId = command.Parameters.Add("$rowid", SqliteType.Integer);
                foreach (KeyValuePair<long, Dictionary<string, object>> row in rows)
                {
                    rowId.Value = row.Key;
                    count += command.ExecuteNonQuery();
                }
            }
            return count;
        }

        private static void AddParameters(SqliteCommand command, IEnumerable<object> values)
        {
            int i = 0;
            foreach (object value in values)
            {
                command.Parameters.AddWithValue("$p" + i++, SqliteStore.ToStore(value));
            }
        }

        public string ConnectionString { get; set; }

        // A connection string's keys in its order, with their values.
        internal static List<KeyValuePair<string, string>> Properties(string connectionString)
        {
            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();
            foreach (string part in (connectionString ?? string.Empty).Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0)
                {
                    properties.Add(new KeyValuePair<string, string>(part.Substring(0, equals).Trim(), part.Substring(equals + 1).Trim()));
                }
            }
            return properties;
        }

        // The value of a connection string's first key of that name (without case), else null.
        internal static string GetProperty(string connectionString, string name)
        {
            return Properties(connectionString).Where(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();
        }

        internal string GetProperty(string name)
        {
            return GetProperty(this.ConnectionString, name);
        }

        // Opens the file named by File (read-only with ReadOnly=TRUE); a missing file, or one that
        // is no SQLite database, fails here.
        public void Open()
        {
            if (this.sqlite != null)
            {
                throw new InvalidOperationException("The connection is already open.");
            }
            string file = GetProperty("File");
            if (string.IsNullOrEmpty(file))
            {
                throw new OSGeo.FDO.Common.Exception("The connection string names no File.");
            }
            if (!File.Exists(file))
            {
                throw new OSGeo.FDO.Common.Exception(string.Format("The file {0} does not exist.", file));
            }
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = file;
            builder.Mode = string.Equals(GetProperty("ReadOnly"), "TRUE", StringComparison.OrdinalIgnoreCase)
                ? SqliteOpenMode.ReadOnly
                : SqliteOpenMode.ReadWrite;
            builder.Pooling = false;
            SqliteConnection connection = new SqliteConnection(builder.ToString());
            try
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT count(*) FROM sqlite_master";
                    command.ExecuteScalar();
                }
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            this.sqlite = connection;
        }

        public ICommandCapabilities CommandCapabilities { get { return new Capabilities(); } }

        public IConnectionInfo ConnectionInfo { get { return new Info(this); } }

        public OSGeo.FDO.Connections.ConnectionState ConnectionState
        {
            get { return this.sqlite == null ? ConnectionState.ConnectionState_Closed : ConnectionState.ConnectionState_Open; }
        }

        public void Close()
        {
            if (this.sqlite != null)
            {
                this.sqlite.Dispose();
                this.sqlite = null;
                this.Transaction = null;
            }
        }

        /// <summary>
        /// Only select, aggregate select, schema description and spatial context commands are built
        /// here; FDO's SQLite provider also offers inserts, updates, deletes and schema changes,
        /// which throw NotSupportedException in this stub.
        /// </summary>
        public ICommand CreateCommand(CommandType commandType)
        {
            switch (commandType)
            {
                case CommandType.CommandType_Select:
                    return new SelectCommand(this);
                case CommandType.CommandType_SelectAggregates:
                    return new SelectAggregatesCommand(this);
                case CommandType.CommandType_DescribeSchema:
                    return new DescribeSchemaCommand(this);
                case CommandType.CommandType_GetSpatialContexts:
                    return new GetSpatialContextsCommand(this);
                default:
                    throw new NotSupportedException(string.Format("The command {0} is not supported.", commandType));
            }
        }

        // SQLite writes each statement through (or with the open transaction's commit): nothing waits.
        public void Flush()
        {
        }

        public void Dispose()
        {
            Close();
        }

        private sealed class Capabilities : ICommandCapabilities
        {
            public bool SupportsSelectDistinct()
            {
                return true;
            }
        }

        private sealed class Info : IConnectionInfo, IConnectionPropertyDictionary
        {
            private readonly IConnectionImp connection;

            internal Info(IConnectionImp connection)
            {
                this.connection = connection;
            }

            public IConnectionPropertyDictionary ConnectionProperties { get { return this; } }

            public string ProviderName { get { return this.connection.provider + "." + Version; } }

            public string ProviderVersion { get { return Version; } }

            public string[] PropertyNames
            {
                get { return Properties(this.connection.ConnectionString).Select(p => p.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
            }

            public string GetProperty(string name)
            {
                return this.connection.GetProperty(name);
            }

            // A password is protected: it is kept out of strings that are shown or saved.
            public bool IsPropertyProtected(string name)
            {
                return string.Equals(name, "Password", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public interface IConnectionInfo
    {
        IConnectionPropertyDictionary ConnectionProperties { get; }

        string ProviderName { get; }

        string ProviderVersion { get; }
    }

    public interface IConnectionManager : IDisposable
    {
        OSGeo.FDO.Connections.IConnection CreateConnection(string providerName);
    }

    public interface IConnectionPropertyDictionary
    {
        string[] PropertyNames { get; }

        string GetProperty(string name);

        bool IsPropertyProtected(string name);
    }
}
