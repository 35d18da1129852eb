// Stand-in for the outside namespace Autodesk.Gis.Map.Platform.ModelingService.
using System;
using System.Collections.Generic;
using System.Linq;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Commands.Schema;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Connections.Capabilities;
using OSGeo.FDO.Schema;

namespace Autodesk.Gis.Map.Platform.ModelingService
{
    public static class ClassFactory
    {
        private static readonly ModelingService instance = new ModelingService();

        public static IModelingService GetModelingServiceInstance()
        {
            return instance;
        }
    }

    public interface IConnection : OSGeo.FDO.Connections.IConnection
    {
        ISchemaCollection SchemaCollection { get; }
    }

    public interface IModelingService
    {
        Autodesk.Gis.Map.Platform.ModelingService.IConnection FindConnection(OSGeo.FDO.Connections.IConnection fdoConnection);

        void RemoveConnection(Autodesk.Gis.Map.Platform.ModelingService.IConnection connection);
    }

    public interface IMsClass
    {
        bool LogicalClass { get; }

        string GetOriginalPropertyName(string propertyName);

        string GetPropertyNameByFullFdoName(string featureClassName, string columnName);
    }

    public interface IMsClassCollection
    {
        IMsClass FindItem(string name);
    }

    public interface ISchema
    {
        IMsClassCollection ClassCollection { get; }
    }

    public interface ISchemaCollection
    {
        ISchema this[string name] { get; }
    }

    // The modeling connections that model enablers registered, one per data-access connection.
    internal class ModelingService : IModelingService
    {
        private readonly List<ModelingConnection> connections = new List<ModelingConnection>();

        public Autodesk.Gis.Map.Platform.ModelingService.IConnection FindConnection(OSGeo.FDO.Connections.IConnection fdoConnection)
        {
            lock (this.connections)
            {
                return this.connections.Find(connection => connection.FdoConnection == fdoConnection);
            }
        }

        public void RemoveConnection(Autodesk.Gis.Map.Platform.ModelingService.IConnection connection)
        {
            lock (this.connections)
            {
                this.connections.Remove(connection as ModelingConnection);
            }
        }

        internal void AddConnection(ModelingConnection connection)
        {
            lock (this.connections)
            {
                this.connections.Add(connection);
            }
        }
    }

    // A modeling connection over a data-access connection: its one schema IndustryModelSchema
    // holds a class per table of the store, whose properties are the table's columns. Every
    // data-access call is handed on to the wrapped connection; DescribeSchema gives the store's
    // classes under IndustryModelSchema.
    internal class ModelingConnection : Autodesk.Gis.Map.Platform.ModelingService.IConnection, ISchemaCollection, ISchema, IMsClassCollection
    {
        internal const string SchemaName = "IndustryModelSchema";

        private readonly Dictionary<string, MsClass> classes = new Dictionary<string, MsClass>(StringComparer.OrdinalIgnoreCase);

        // classColumns: each class (table) name with its property (column) names.
        internal ModelingConnection(OSGeo.FDO.Connections.IConnection fdoConnection, IEnumerable<KeyValuePair<string, string[]>> classColumns)
        {
            this.FdoConnection = fdoConnection;
            foreach (KeyValuePair<string, string[]> classColumn in classColumns)
            {
                this.classes[classColumn.Key] = new MsClass(classColumn.Key, classColumn.Value);
            }
        }

        internal OSGeo.FDO.Connections.IConnection FdoConnection { get; private set; }

        public ISchemaCollection SchemaCollection
        {
            get { return this; }
        }

        public IMsClassCollection ClassCollection
        {
            get { return this; }
        }

        public ISchema this[string name]
        {
            get { return name == SchemaName ? this : null; }
        }

        public ICommandCapabilities CommandCapabilities
        {
            get { return this.FdoConnection.CommandCapabilities; }
        }

        public IConnectionInfo ConnectionInfo
        {
            get { return this.FdoConnection.ConnectionInfo; }
        }

        public OSGeo.FDO.Connections.ConnectionState ConnectionState
        {
            get { return this.FdoConnection.ConnectionState; }
        }

        public string ConnectionString
        {
            get { return this.FdoConnection.ConnectionString; }
            set { this.FdoConnection.ConnectionString = value; }
        }

        // The data-access store behind a connection, whether it is a modeling connection or the
        // store's own connection (for the exchange and sync engines).
        internal static IConnectionImp Store(OSGeo.FDO.Connections.IConnection connection)
        {
            ModelingConnection modelingConnection = connection as ModelingConnection;
            return (modelingConnection != null ? modelingConnection.FdoConnection : connection) as IConnectionImp;
        }

        public IMsClass FindItem(string name)
        {
            MsClass msClass;
            return name != null && this.classes.TryGetValue(name, out msClass) ? msClass : null;
        }

        public void Close()
        {
            this.FdoConnection.Close();
        }

        public ICommand CreateCommand(CommandType commandType)
        {
            if (commandType == CommandType.CommandType_DescribeSchema)
            {
                return new DescribeSchemaCommand(this.FdoConnection);
            }

            return this.FdoConnection.CreateCommand(commandType);
        }

        public void Flush()
        {
            this.FdoConnection.Flush();
        }

        public void Open()
        {
            this.FdoConnection.Open();
        }

        public void Dispose()
        {
            this.FdoConnection.Dispose();
        }

        // A class of the industry model: the original name of each property is TABLE.COLUMN.
        private class MsClass : IMsClass
        {
            private readonly string name;

            private readonly string[] columns;

            internal MsClass(string name, string[] columns)
            {
                this.name = name;
                this.columns = columns;
            }

            // Only utility classes join several tables; the stand-in database has none.
            public bool LogicalClass
            {
                get { return false; }
            }

            public string GetOriginalPropertyName(string propertyName)
            {
                string column = this.FindColumn(propertyName);
                return column == null ? null : this.name + "." + column;
            }

            public string GetPropertyNameByFullFdoName(string featureClassName, string columnName)
            {
                return string.Equals(featureClassName, this.name, StringComparison.OrdinalIgnoreCase) ? this.FindColumn(columnName) : null;
            }

            private string FindColumn(string columnName)
            {
                return this.columns.FirstOrDefault(column => string.Equals(column, columnName, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Describes the wrapped store and gives its classes as the one schema IndustryModelSchema.
        private class DescribeSchemaCommand : IDescribeSchema
        {
            private readonly OSGeo.FDO.Connections.IConnection fdoConnection;

            internal DescribeSchemaCommand(OSGeo.FDO.Connections.IConnection fdoConnection)
            {
                this.fdoConnection = fdoConnection;
            }

            public FeatureSchemaCollection Execute()
            {
                FeatureSchemaCollection stored;
                using (IDescribeSchema describe = (IDescribeSchema)this.fdoConnection.CreateCommand(CommandType.CommandType_DescribeSchema))
                {
                    stored = describe.Execute();
                }

                FeatureSchema schema = new FeatureSchema(SchemaName, string.Empty);
                foreach (FeatureSchema storedSchema in stored)
                {
                    foreach (ClassDefinition classDefinition in storedSchema.Classes.ToList())
                    {
                        storedSchema.Classes.Remove(classDefinition);
                        schema.Classes.Add(classDefinition);
                    }
                }

                FeatureSchemaCollection schemas = new FeatureSchemaCollection(null);
                schemas.Add(schema);
                return schemas;
            }

            public void Dispose()
            {
            }
        }
    }
}
