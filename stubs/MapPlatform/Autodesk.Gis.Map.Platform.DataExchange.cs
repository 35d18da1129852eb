// Stand-in for the outside namespace Autodesk.Gis.Map.Platform.DataExchange.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Gis.Map.Platform.ModelingService;
using Autodesk.Gis.Map.SpatialReferenceMgd;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Commands.Schema;
using OSGeo.FDO.Commands.SpatialContext;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Schema;

namespace Autodesk.Gis.Map.Platform.DataExchange
{
    // Copies features from the source connection into the target connection as the mapping
    // schemas say.
    public class DataExchangeService : IDisposable
    {
        private static readonly object GlobalLock = new object();

        private static bool globalThreadLocking;

        private readonly MappingSchemaCollection mappingSchemas = new MappingSchemaCollection();

        private OSGeo.FDO.Connections.IConnection sourceConnection;

        private OSGeo.FDO.Connections.IConnection targetConnection;

        private Dictionary<string, string> sourceSpatialContexts;

        private string logFile;

        // Raised by Execute for each copied feature: source class, source identity, target class,
        // target identity (the sync engine records extracted features through it).
        internal event Action<string, long, string, long> FeatureCopied;

        public DataExchangeService()
        {
        }

        public string LogFile { set { this.logFile = value; } }

        public MappingSchemaCollection MappingSchemas { get { return this.mappingSchemas; } }

        public int Options { get; set; }

        public OSGeo.FDO.Connections.IConnection SourceConnection { set { this.sourceConnection = value; } }

        // Replaces the spatial contexts that the source connection reports (read once, for every
        // Execute after).
        public ISpatialContextReader SourceSpatialContexts { set { this.sourceSpatialContexts = value == null ? null : ReadSystems(value); } }

        public OSGeo.FDO.Connections.IConnection TargetConnection { set { this.targetConnection = value; } }

        // While on, one exchange runs at a time in the process.
        public static void EnableGlobalThreadLocking(bool enable)
        {
            globalThreadLocking = enable;
        }

        public void Execute(int updateType)
        {
            bool locked = false;
            try
            {
                if (globalThreadLocking)
                {
                    Monitor.Enter(GlobalLock, ref locked);
                }

                this.Copy();
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(GlobalLock);
                }
            }
        }

        // Checks that both ends are set.
        public void Prepare()
        {
            if (this.sourceConnection == null || this.targetConnection == null)
            {
                throw new InvalidOperationException("The exchange needs a source and a target connection.");
            }
        }

        // Utility feature classes (attribute and geometry halves of one class) are copied as their
        // classes; the stand-in's databases have none.
        public void SetUtilityFeatureClassNames(IEnumerable<string> sourceAttributeFcNames, IEnumerable<string> sourceGeometryFcNames, IEnumerable<string> targetAttributeFcNames, IEnumerable<string> targetGeometryFcNames)
        {
        }

        public event Action<IFeatureEventArgs> FeatureInsertedEvent;

        public event Action<IFeatureToBeEventArgs> FeatureToBeInsertedEvent;

        public event Action<IProgressArgs> ProgressEvent;

        public void Dispose()
        {
        }

        // The SQLite store behind a connection: the connection itself, or the one a modeling
        // connection was made over.
        internal static IConnectionImp StoreOf(OSGeo.FDO.Connections.IConnection connection)
        {
            IConnectionImp store = ModelingConnection.Store(connection);
            if (store == null)
            {
                throw new InvalidOperationException("The connection reaches no data store.");
            }

            return store;
        }

        private void Copy()
        {
            this.Prepare();
            IConnectionImp sourceStore = StoreOf(this.sourceConnection);
            IConnectionImp targetStore = StoreOf(this.targetConnection);
            FeatureSchemaCollection sourceSchemas = Describe(this.sourceConnection);
            FeatureSchemaCollection targetSchemas = Describe(this.targetConnection);
            Dictionary<string, string> sourceSystems = this.sourceSpatialContexts ?? ReadSystems(sourceStore);
            Dictionary<string, string> targetSystems = ReadSystems(targetStore);

            foreach (MappingSchema schema in this.mappingSchemas.Items)
            {
                foreach (MappingClass mappingClass in schema.MappingClasses)
                {
                    ClassDefinition sourceClass = FindClass(sourceSchemas, schema.SourceSchemaName, mappingClass.SourceClassName);
                    ClassDefinition targetClass = FindClass(targetSchemas, schema.TargetSchemaName, mappingClass.TargetClassName);
                    try
                    {
                        long count = this.CopyClass(schema, mappingClass, sourceStore, sourceClass, sourceSystems, targetStore, targetClass, targetSystems);
                        this.Log("{0} -> {1}: {2} features copied.", sourceClass.Name, targetClass.Name, count);
                    }
                    catch (System.Exception e)
                    {
                        this.Log("{0} -> {1}: {2}", sourceClass.Name, targetClass.Name, e.Message);
                        throw;
                    }
                }
            }
        }

        private long CopyClass(
            MappingSchema schema,
            MappingClass mappingClass,
            IConnectionImp sourceStore,
            ClassDefinition sourceClass,
            Dictionary<string, string> sourceSystems,
            IConnectionImp targetStore,
            ClassDefinition targetClass,
            Dictionary<string, string> targetSystems)
        {
            GeometricPropertyDefinition sourceGeometry = GeometryOf(sourceClass);
            GeometricPropertyDefinition targetGeometry = GeometryOf(targetClass);
            string fromSystem = SystemOf(sourceGeometry, sourceSystems);
            string toSystem = SystemOf(targetGeometry, targetSystems);
            bool reproject = !string.IsNullOrEmpty(fromSystem) && !string.IsNullOrEmpty(toSystem) && fromSystem != toSystem;
            AcMapCoordinateSystemTransformation transformation = null;
            DataPropertyDefinition sourceIdentity = sourceClass.Properties.OfType<DataPropertyDefinition>().FirstOrDefault(p => p.IsAutoGenerated);
            OSGeo.FDO.Filter.Filter spatialFilter = SpatialFilterOf(schema, sourceGeometry);

            long count = 0;
            foreach (Dictionary<string, object> row in sourceStore.ReadRows(sourceClass.Name, mappingClass.Filter))
            {
                if (spatialFilter != null && !ExpressionEngine.Matches(spatialFilter, row))
                {
                    continue;
                }

                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (MappingProperty mappingProperty in mappingClass.MappingProperties)
                {
                    object value = ValueOf(mappingProperty, row, sourceClass.Name);
                    bool isGeometry = targetGeometry != null && string.Equals(mappingProperty.TargetPropertyName, targetGeometry.Name, StringComparison.OrdinalIgnoreCase);
                    if (isGeometry && reproject && value is byte[])
                    {
                        // Loaded at the class's first geometry, so a system that cannot be loaded
                        // fails there.
                        if (transformation == null)
                        {
                            transformation = AcMapCoordinateSystemTransformation.Load(fromSystem, toSystem);
                        }

                        value = CoordinateSystemUtility.TransformGeometry((byte[])value, transformation);
                    }

                    values[mappingProperty.TargetPropertyName] = value;
                }

                var args = new FeatureEventArgs(new Feature(targetClass, values, targetGeometry == null ? null : targetGeometry.Name));
                if (this.FeatureToBeInsertedEvent != null)
                {
                    this.FeatureToBeInsertedEvent(args);
                }

                if (args.GetCancelled(null))
                {
                    continue;
                }

                long targetId = targetStore.Insert(targetClass.Name, values);
                count++;
                if (this.FeatureInsertedEvent != null)
                {
                    this.FeatureInsertedEvent(args);
                }

                if (this.ProgressEvent != null)
                {
                    this.ProgressEvent(new ProgressArgs());
                }

                if (this.FeatureCopied != null)
                {
                    object sourceId = sourceIdentity == null ? null : row[sourceIdentity.Name];
                    this.FeatureCopied(sourceClass.Name, sourceId == null ? 0 : Convert.ToInt64(sourceId, CultureInfo.InvariantCulture), targetClass.Name, targetId);
                }
            }

            return count;
        }

        // A target value comes from the source property, the expression on the source row, or the
        // default value, in that order (the sync engine's merge back maps its values the same way).
        internal static object ValueOf(MappingProperty mappingProperty, IDictionary<string, object> row, string sourceClassName)
        {
            if (!string.IsNullOrEmpty(mappingProperty.SourcePropertyName))
            {
                object value;
                if (!row.TryGetValue(mappingProperty.SourcePropertyName, out value))
                {
                    throw new InvalidOperationException(string.Format("The class {0} has no property {1}.", sourceClassName, mappingProperty.SourcePropertyName));
                }

                return value;
            }

            if (mappingProperty.Expression != null)
            {
                return ExpressionEngine.Evaluate(mappingProperty.Expression, row);
            }

            ValueExpression defaultValue = mappingProperty.DefaultValue as ValueExpression;
            return defaultValue != null ? ExpressionEngine.FromValue(defaultValue) : mappingProperty.DefaultValue;
        }

        internal static FeatureSchemaCollection Describe(OSGeo.FDO.Connections.IConnection connection)
        {
            using (IDescribeSchema command = (IDescribeSchema)connection.CreateCommand(CommandType.CommandType_DescribeSchema))
            {
                return command.Execute();
            }
        }

        // The class by name ("Schema:Class" or "Class"), in the named schema when there is one.
        internal static ClassDefinition FindClass(FeatureSchemaCollection schemas, string schemaName, string className)
        {
            string name = className ?? string.Empty;
            int colon = name.IndexOf(':');
            if (colon >= 0)
            {
                schemaName = name.Substring(0, colon);
                name = name.Substring(colon + 1);
            }

            foreach (FeatureSchema schema in schemas)
            {
                if ((string.IsNullOrEmpty(schemaName) || schema.Name == schemaName || schemas.Count == 1) && schema.Classes.Contains(name))
                {
                    return schema.Classes[name];
                }
            }

            throw new InvalidOperationException(string.Format("There is no class {0} to exchange.", className));
        }

        internal static GeometricPropertyDefinition GeometryOf(ClassDefinition classDefinition)
        {
            OSGeo.FDO.Schema.FeatureClass featureClass = classDefinition as OSGeo.FDO.Schema.FeatureClass;
            return featureClass == null ? null : featureClass.GeometryProperty;
        }

        // Spatial context name to coordinate system (WKT when given, else its code).
        private static Dictionary<string, string> ReadSystems(IConnectionImp store)
        {
            using (IGetSpatialContexts command = (IGetSpatialContexts)store.CreateCommand(CommandType.CommandType_GetSpatialContexts))
            {
                command.ActiveOnly = false;
                using (ISpatialContextReader reader = command.Execute())
                {
                    return ReadSystems(reader);
                }
            }
        }

        private static Dictionary<string, string> ReadSystems(ISpatialContextReader reader)
        {
            var systems = new Dictionary<string, string>();
            while (reader.ReadNext())
            {
                string system = reader.GetCoordinateSystemWkt();
                systems[reader.GetName() ?? string.Empty] = string.IsNullOrEmpty(system) ? reader.GetCoordinateSystem() : system;
            }

            return systems;
        }

        // The system of a geometry property's spatial context, or of the only context there is.
        private static string SystemOf(GeometricPropertyDefinition geometry, Dictionary<string, string> systems)
        {
            string system;
            if (geometry == null)
            {
                return null;
            }

            if (geometry.SpatialContextAssociation != null && systems.TryGetValue(geometry.SpatialContextAssociation, out system))
            {
                return system;
            }

            return systems.Count == 1 ? systems.Values.First() : null;
        }

        // The schema's spatial filter (a geometry as WKT, or GeomFromText(...)) on the source's
        // geometry property.
        private static OSGeo.FDO.Filter.Filter SpatialFilterOf(MappingSchema schema, GeometricPropertyDefinition geometry)
        {
            SpatialOperations operation;
            string text = schema.GetSpatialFilter(out operation);
            if (string.IsNullOrEmpty(text) || geometry == null)
            {
                return null;
            }

            string shape = text.TrimStart().StartsWith("GeomFromText", StringComparison.OrdinalIgnoreCase)
                ? text
                : "GeomFromText(" + StringValue.Quote(text) + ")";
            return new SpatialCondition(new Identifier(geometry.Name), operation, OSGeo.FDO.Expression.Expression.Parse(shape));
        }

        private void Log(string format, params object[] args)
        {
            if (!string.IsNullOrEmpty(this.logFile))
            {
                File.AppendAllText(this.logFile, string.Format(CultureInfo.InvariantCulture, format, args) + Environment.NewLine);
            }
        }
    }

    // A feature about to be inserted into, or inserted into, the target: the target class and the
    // target values.
    public class Feature : IDisposable
    {
        private readonly ClassDefinition classDefinition;

        private readonly IDictionary<string, object> values;

        private readonly string geometryName;

        internal Feature(ClassDefinition classDefinition, IDictionary<string, object> values, string geometryName)
        {
            this.classDefinition = classDefinition;
            this.values = values;
            this.geometryName = geometryName;
        }

        public ClassDefinition ClassDefinition { get { return this.classDefinition; } }

        // The values as FDO values; the geometry property's value is a GeometryValue (WKB).
        public PropertyValueCollection PropertyValues
        {
            get
            {
                var collection = new PropertyValueCollection();
                foreach (KeyValuePair<string, object> value in this.values)
                {
                    ValueExpression expression = string.Equals(value.Key, this.geometryName, StringComparison.OrdinalIgnoreCase)
                        ? new GeometryValue(value.Value as byte[])
                        : ExpressionEngine.ToValue(value.Value);
                    collection.Add(new PropertyValue(value.Key, expression));
                }

                return collection;
            }
        }

        public void Dispose()
        {
        }
    }

    public interface IFeatureEventArgs
    {
        Autodesk.Gis.Map.Platform.DataExchange.Feature Feature { get; }
    }

    public interface IFeatureToBeEventArgs
    {
        Autodesk.Gis.Map.Platform.DataExchange.Feature Feature { get; }

        bool GetCancelled(OSGeo.FDO.Common.Exception feedbackException);
    }

    public interface IProgressArgs
    {

    }

    // The arguments of FeatureToBeInsertedEvent and FeatureInsertedEvent: a handler of the first
    // may cancel the feature, which is then not inserted.
    internal class FeatureEventArgs : IFeatureToBeEventArgs, IFeatureEventArgs
    {
        internal FeatureEventArgs(Feature feature)
        {
            this.Feature = feature;
        }

        public Feature Feature { get; private set; }

        internal bool Cancelled { get; set; }

        public bool GetCancelled(OSGeo.FDO.Common.Exception feedbackException)
        {
            return this.Cancelled;
        }
    }

    // Raised once for each inserted feature; it carries nothing that the plug-in reads.
    internal class ProgressArgs : IProgressArgs
    {
    }

    public class MappingClass
    {
        private readonly MappingPropertyCollection mappingProperties = new MappingPropertyCollection();

        public MappingClass()
        {
        }

        public OSGeo.FDO.Filter.Filter Filter { get; set; }

        public MappingPropertyCollection MappingProperties { get { return this.mappingProperties; } }

        // The filter of the way back; none is set here.
        public OSGeo.FDO.Filter.Filter ReverseFilter { get { return null; } }

        public string SourceClassName { get; set; }

        public string TargetClassName { get; set; }
    }

    public class MappingClassCollection : IEnumerable<MappingClass>
    {
        private readonly List<MappingClass> items = new List<MappingClass>();

        public int Count { get { return this.items.Count; } }

        public void Add(MappingClass value)
        {
            this.items.Add(value);
        }

        public IEnumerator<MappingClass> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public void Remove(MappingClass value)
        {
            this.items.Remove(value);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // One direction of a synchronization: its mapping schemas and options.
    public class MappingConfiguration
    {
        private readonly MappingSchemaCollection mappingSchemas = new MappingSchemaCollection();

        public MappingConfiguration()
        {
        }

        // Log and options are not kept: the extract runs with its DataExchangeService's own, and the
        // merge back writes no log and has no option that changes it.
        public string LogFile { set { } }

        public MappingSchemaCollection MappingSchemas { get { return this.mappingSchemas; } }

        public int Options { set { } }
    }

    public class MappingProperty
    {
        public MappingProperty()
        {
        }

        public object DefaultValue { get; set; }

        public OSGeo.FDO.Expression.Expression Expression { get; set; }

        public string SourcePropertyName { get; set; }

        public string SourceUnits { get; set; }

        // The expression of the way back; none is set here.
        public OSGeo.FDO.Expression.Expression TargetExpression { get { return null; } }

        public string TargetPropertyName { get; set; }

        public string TargetUnits { get; set; }
    }

    public class MappingPropertyCollection : IEnumerable<MappingProperty>
    {
        private readonly List<MappingProperty> items = new List<MappingProperty>();

        public int Count { get { return this.items.Count; } }

        public MappingProperty this[int index] { get { return this.items[index]; } }

        public void Add(MappingProperty value)
        {
            this.items.Add(value);
        }

        public IEnumerator<MappingProperty> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MappingSchema
    {
        private readonly MappingClassCollection mappingClasses = new MappingClassCollection();

        private SpatialOperations spatialOperation = SpatialOperations.SpatialOperations_EnvelopeIntersects;

        private string spatialFilter;

        public MappingSchema()
        {
        }

        public MappingClassCollection MappingClasses { get { return this.mappingClasses; } }

        public string SourceSchemaName { get; set; }

        public string TargetSchemaName { get; set; }

        public string GetSpatialFilter(out SpatialOperations spatialOperation)
        {
            spatialOperation = this.spatialOperation;
            return this.spatialFilter;
        }

        // Only the source's features whose geometry meets the filter geometry (WKT) this way are
        // copied.
        public void SetSpatialFilter(SpatialOperations spatialOperation, string filter)
        {
            this.spatialOperation = spatialOperation;
            this.spatialFilter = filter;
        }
    }

    public class MappingSchemaCollection
    {
        private readonly List<MappingSchema> items = new List<MappingSchema>();

        public void Add(MappingSchema value)
        {
            this.items.Add(value);
        }

        public void Clear()
        {
            this.items.Clear();
        }

        internal IEnumerable<MappingSchema> Items { get { return this.items; } }
    }
}
