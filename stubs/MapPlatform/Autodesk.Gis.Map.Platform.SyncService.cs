// Stand-in for the outside namespace Autodesk.Gis.Map.Platform.SyncService.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Gis.Map.Platform.DataExchange;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Schema;

namespace Autodesk.Gis.Map.Platform.SyncService
{
    public class ExpectedSyncOperations
    {

    }

    public interface ISyncFeatureReader
    {
        System.Exception ErrorState { get; }

        bool IsConflicted { get; }

        MergeStateType MergeState { get; }

        bool ReadNext();
    }

    public interface ISyncSourceProvider
    {

    }

    public interface ISyncTargetProvider
    {

    }

    public enum MergeStateType
    {
        NotResolved,
    }

    public static class SyncFdoSourceProvider
    {
        public static ISyncSourceProvider CreateSyncProvider(OSGeo.FDO.Connections.IConnection connection)
        {
            return new SyncProvider(connection);
        }
    }

    public static class SyncIMSourceProvider
    {
        public static ISyncSourceProvider CreateSyncProvider(OSGeo.FDO.Connections.IConnection connection)
        {
            return new SyncProvider(connection);
        }
    }

    public static class SyncIMTargetProvider
    {
        public static ISyncTargetProvider CreateSyncProvider(OSGeo.FDO.Connections.IConnection connection)
        {
            return new SyncProvider(connection);
        }
    }

    // A store taking part in a sync, as source or as target.
    internal class SyncProvider : ISyncSourceProvider, ISyncTargetProvider
    {
        internal SyncProvider(OSGeo.FDO.Connections.IConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }
            this.Connection = connection;
        }

        internal OSGeo.FDO.Connections.IConnection Connection { get; private set; }

        // The SQLite store under the connection.
        internal IConnectionImp Store
        {
            get { return DataExchangeService.StoreOf(this.Connection); }
        }
    }

    public class SyncService : IDisposable
    {
        private SyncProvider sourceProvider;
        private SyncProvider targetProvider;
        private MappingConfiguration reverseConfiguration;

        // The failures of the last merge back, by target class and identity.
        private readonly Dictionary<string, System.Exception> errors = new Dictionary<string, System.Exception>(StringComparer.OrdinalIgnoreCase);

        public SyncService()
        {
        }

        public ISyncFeatureReader CheckedOutFeatures
        {
            get
            {
                List<SyncFeature> features = new List<SyncFeature>();
                foreach (CheckoutRecord record in SyncCheckout.Read(this.targetProvider.Store, null))
                {
                    features.Add(new SyncFeature(record, null, false, null));
                }
                return new SyncFeatureReader(features);
            }
        }

        // The extract runs through the DataExchangeService it is given, which holds its own mapping.
        public MappingConfiguration ExchangeConfiguration { set { } }

        public ISyncFeatureReader ModifiedFeatures
        {
            get { return new SyncFeatureReader(this.FindModified()); }
        }

        public MappingConfiguration ReverseExchangeConfiguration { set { this.reverseConfiguration = value; } }

        public ISyncSourceProvider SourceProvider { set { this.sourceProvider = (SyncProvider)value; } }

        public ISyncTargetProvider TargetProvider { set { this.targetProvider = (SyncProvider)value; } }

        public void Extract(DataExchangeService dataExchangeService, int updateType)
        {
            List<CheckoutRecord> copied = new List<CheckoutRecord>();
            Action<string, long, string, long> onCopied = (sourceClass, sourceId, targetClass, targetId) =>
                copied.Add(new CheckoutRecord { SourceClass = sourceClass, SourceId = sourceId, TargetClass = targetClass, TargetId = targetId });
            dataExchangeService.FeatureCopied += onCopied;
            try
            {
                dataExchangeService.Execute(updateType);
            }
            finally
            {
                dataExchangeService.FeatureCopied -= onCopied;
            }

            IConnectionImp source = this.sourceProvider.Store;
            IConnectionImp target = this.targetProvider.Store;
            SyncRows sourceRows = new SyncRows(source);
            SyncRows targetRows = new SyncRows(target);
            string sourceStore = StoreKey(source);
            SyncCheckout.Create(target);
            foreach (CheckoutRecord record in copied)
            {
                record.SourceStore = sourceStore;
                record.SourceValues = SyncCheckout.Snapshot(sourceRows.Get(record.SourceClass, record.SourceId));
                record.TargetValues = SyncCheckout.Snapshot(targetRows.Get(record.TargetClass, record.TargetId));
                SyncCheckout.Write(target, record);
            }
        }

        // Writes each modified target row that is not in conflict back into the source through the
        // reverse mapping, and renews its record. The expected operations are not used.
        public void SynchronizeWithExpectedOperations(ExpectedSyncOperations expectedRelationOperationsByClass, Dictionary<long, int> expectedGeometryOperations, Dictionary<long, long> sourceGeometryFidToSourceFeatureClassId, Dictionary<long, long> sourceGeometryFidToAttributeFid, Dictionary<long, List<long>> audFidAttrToSourceGeometryFidToRemove, IEnumerable<string> sourceUtilityAttributeFcNames, IEnumerable<string> sourceUtilityGeometryFcNames, IEnumerable<string> targetUtilityAttributeFcNames, IEnumerable<string> targetUtilityGeometryFcNames)
        {
            IConnectionImp source = this.sourceProvider.Store;
            List<SyncFeature> written = new List<SyncFeature>();
            FeatureSchemaCollection schemas = null;
            this.errors.Clear();
            foreach (SyncFeature feature in this.FindModified())
            {
                CheckoutRecord record = feature.Record;
                if (feature.IsConflicted)
                {
                    continue;
                }
                try
                {
                    MappingClass mapping = this.ReverseClass(record);
                    if (mapping.Filter != null && !ExpressionEngine.Matches(mapping.Filter, feature.Row))
                    {
                        continue;
                    }
                    Dictionary<string, object> values = Map(mapping, feature.Row);
                    FeatureEventArgs args = new FeatureEventArgs(this.FeatureOf(ref schemas, record.SourceClass, values));
                    Action<IFeatureToBeEventArgs> handler = record.Id == 0 ? this.FeatureToBeInsertedEvent : this.FeatureToBeUpdatedEvent;
                    if (handler != null)
                    {
                        handler(args);
                    }
                    if (args.GetCancelled(null))
                    {
                        continue;
                    }

                    if (record.Id == 0)
                    {
                        record.SourceId = source.Insert(record.SourceClass, values);
                    }
                    else
                    {
                        string identity = SyncCheckout.IdentityName(source, record.SourceClass);
                        source.Update(record.SourceClass, values, new ComparisonCondition(new Identifier(identity), ComparisonOperations.EqualTo, new Int64Value(record.SourceId)));
                    }
                    written.Add(feature);
                }
                catch (System.Exception e)
                {
                    this.errors[ErrorKey(record)] = e;
                }
            }

            IConnectionImp target = this.targetProvider.Store;
            SyncRows sourceRows = new SyncRows(source);
            foreach (SyncFeature feature in written)
            {
                feature.Record.SourceValues = SyncCheckout.Snapshot(sourceRows.Get(feature.Record.SourceClass, feature.Record.SourceId));
                feature.Record.TargetValues = SyncCheckout.Snapshot(feature.Row);
                SyncCheckout.Write(target, feature.Record);
            }
        }

        public event Action<IFeatureToBeEventArgs> FeatureToBeInsertedEvent;

        public event Action<IFeatureToBeEventArgs> FeatureToBeUpdatedEvent;

        public void Dispose()
        {
        }

        // The recorded features of this source whose target row changed since the extract, and the
        // rows added to an extracted class since (identities above the highest extracted one).
        private List<SyncFeature> FindModified()
        {
            IConnectionImp source = this.sourceProvider.Store;
            IConnectionImp target = this.targetProvider.Store;
            SyncRows sourceRows = new SyncRows(source);
            SyncRows targetRows = new SyncRows(target);
            List<SyncFeature> modified = new List<SyncFeature>();
            Dictionary<string, CheckoutRecord> lastByClass = new Dictionary<string, CheckoutRecord>(StringComparer.OrdinalIgnoreCase);

            foreach (CheckoutRecord record in SyncCheckout.Read(target, StoreKey(source)))
            {
                CheckoutRecord last;
                if (!lastByClass.TryGetValue(record.TargetClass, out last) || last.TargetId < record.TargetId)
                {
                    lastByClass[record.TargetClass] = record;
                }

                Dictionary<string, object> row = targetRows.Get(record.TargetClass, record.TargetId);
                if (row != null && SyncCheckout.Snapshot(row) != record.TargetValues)
                {
                    bool conflicted = SyncCheckout.Snapshot(sourceRows.Get(record.SourceClass, record.SourceId)) != record.SourceValues;
                    modified.Add(new SyncFeature(record, row, conflicted, this.ErrorOf(record)));
                }
            }

            foreach (CheckoutRecord last in lastByClass.Values)
            {
                foreach (KeyValuePair<long, Dictionary<string, object>> pair in targetRows.All(last.TargetClass))
                {
                    if (pair.Key > last.TargetId)
                    {
                        CheckoutRecord record = new CheckoutRecord
                        {
                            SourceStore = last.SourceStore,
                            SourceClass = last.SourceClass,
                            TargetClass = last.TargetClass,
                            TargetId = pair.Key,
                        };
                        modified.Add(new SyncFeature(record, pair.Value, false, this.ErrorOf(record)));
                    }
                }
            }
            return modified;
        }

        // The reverse mapping class from the record's target class back to its source class.
        private MappingClass ReverseClass(CheckoutRecord record)
        {
            if (this.reverseConfiguration != null)
            {
                foreach (MappingSchema schema in this.reverseConfiguration.MappingSchemas.Items)
                {
                    foreach (MappingClass mapping in schema.MappingClasses)
                    {
                        if (string.Equals(mapping.SourceClassName, record.TargetClass, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(mapping.TargetClassName, record.SourceClass, StringComparison.OrdinalIgnoreCase))
                        {
                            return mapping;
                        }
                    }
                }
            }
            throw new InvalidOperationException(string.Format("No merge-back mapping from {0} to {1}.", record.TargetClass, record.SourceClass));
        }

        // A feature of the source class holding the values to write, for the events.
        private Feature FeatureOf(ref FeatureSchemaCollection schemas, string className, Dictionary<string, object> values)
        {
            if (schemas == null)
            {
                schemas = DataExchangeService.Describe(this.sourceProvider.Connection);
            }
            ClassDefinition classDefinition = DataExchangeService.FindClass(schemas, null, className);
            GeometricPropertyDefinition geometry = DataExchangeService.GeometryOf(classDefinition);
            return new Feature(classDefinition, values, geometry == null ? null : geometry.Name);
        }

        // The source values of a target row, each from its source property, expression or default.
        private static Dictionary<string, object> Map(MappingClass mapping, Dictionary<string, object> row)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (MappingProperty property in mapping.MappingProperties)
            {
                values[property.TargetPropertyName] = DataExchangeService.ValueOf(property, row, mapping.SourceClassName);
            }
            return values;
        }

        private System.Exception ErrorOf(CheckoutRecord record)
        {
            System.Exception error;
            return this.errors.TryGetValue(ErrorKey(record), out error) ? error : null;
        }

        private static string ErrorKey(CheckoutRecord record)
        {
            return record.TargetClass + "#" + record.TargetId;
        }

        private static string StoreKey(IConnectionImp store)
        {
            return Path.GetFullPath(store.Sqlite.DataSource);
        }
    }

    // A feature that a sync reader gives: its record, its target row now and its state.
    internal class SyncFeature
    {
        internal SyncFeature(CheckoutRecord record, Dictionary<string, object> row, bool conflicted, System.Exception error)
        {
            this.Record = record;
            this.Row = row;
            this.IsConflicted = conflicted;
            this.ErrorState = error;
        }

        internal CheckoutRecord Record { get; private set; }

        internal Dictionary<string, object> Row { get; private set; }

        internal bool IsConflicted { get; private set; }

        internal System.Exception ErrorState { get; private set; }
    }

    // Reads a list made when the reader was asked for, so it outlives its service.
    internal class SyncFeatureReader : ISyncFeatureReader
    {
        private readonly List<SyncFeature> features;
        private int index = -1;

        internal SyncFeatureReader(List<SyncFeature> features)
        {
            this.features = features;
        }

        public System.Exception ErrorState { get { return this.features[this.index].ErrorState; } }

        public bool IsConflicted { get { return this.features[this.index].IsConflicted; } }

        // Nothing resolves a conflict here.
        public MergeStateType MergeState { get { return MergeStateType.NotResolved; } }

        public bool ReadNext()
        {
            return ++this.index < this.features.Count;
        }
    }
}
