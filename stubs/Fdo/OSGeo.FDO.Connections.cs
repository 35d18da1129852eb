// Stand-in for the outside namespace OSGeo.FDO.Connections.
using System;
using System.Collections.Generic;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Connections.Capabilities;

namespace OSGeo.FDO.Connections
{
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

    public class IConnectionImp : OSGeo.FDO.Connections.IConnection
    {
        // The stand-in's own access to the store, for the other stand-ins (host database, exchange
        // and sync engines). Rows are keyed by column name without case; geometry values are WKB.
        internal Microsoft.Data.Sqlite.SqliteConnection Sqlite { get { throw new NotSupportedException(); } }

        // The transaction that every command of this connection joins while it is set.
        internal Microsoft.Data.Sqlite.SqliteTransaction Transaction { get; set; }

        internal List<Dictionary<string, object>> ReadRows(string className, OSGeo.FDO.Filter.Filter filter)
        {
            throw new NotSupportedException();
        }

        internal long Insert(string className, IDictionary<string, object> values)
        {
            throw new NotSupportedException();
        }

        internal int Update(string className, IDictionary<string, object> values, OSGeo.FDO.Filter.Filter filter)
        {
            throw new NotSupportedException();
        }

        internal int Delete(string className, OSGeo.FDO.Filter.Filter filter)
        {
            throw new NotSupportedException();
        }

        public string ConnectionString { get; set; }

        public void Open()
        {
            throw new NotSupportedException();
        }

        public ICommandCapabilities CommandCapabilities { get { throw new NotSupportedException(); } }

        public IConnectionInfo ConnectionInfo { get { throw new NotSupportedException(); } }

        public OSGeo.FDO.Connections.ConnectionState ConnectionState { get { throw new NotSupportedException(); } }

        public void Close()
        {
            throw new NotSupportedException();
        }

        public ICommand CreateCommand(CommandType commandType)
        {
            throw new NotSupportedException();
        }

        public void Flush()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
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
