// Stand-in for the outside namespace Autodesk.Gis.Map.Platform.DataExchange.
using System;
using System.Collections.Generic;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Commands.SpatialContext;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Schema;

namespace Autodesk.Gis.Map.Platform.DataExchange
{
    public class DataExchangeService : IDisposable
    {
        // Raised by Execute for each copied feature: source class, source identity, target class,
        // target identity (the sync engine records extracted features through it).
        internal event Action<string, long, string, long> FeatureCopied;

        public DataExchangeService()
        {
        }

        public string LogFile { set { throw new NotSupportedException(); } }

        public MappingSchemaCollection MappingSchemas { get { throw new NotSupportedException(); } }

        public int Options { get; set; }

        public OSGeo.FDO.Connections.IConnection SourceConnection { set { throw new NotSupportedException(); } }

        public ISpatialContextReader SourceSpatialContexts { set { throw new NotSupportedException(); } }

        public OSGeo.FDO.Connections.IConnection TargetConnection { set { throw new NotSupportedException(); } }

        public static void EnableGlobalThreadLocking(bool enable)
        {
            throw new NotSupportedException();
        }

        public void Execute(int updateType)
        {
            throw new NotSupportedException();
        }

        public void Prepare()
        {
            throw new NotSupportedException();
        }

        public void SetUtilityFeatureClassNames(IEnumerable<string> sourceAttributeFcNames, IEnumerable<string> sourceGeometryFcNames, IEnumerable<string> targetAttributeFcNames, IEnumerable<string> targetGeometryFcNames)
        {
            throw new NotSupportedException();
        }

        public event Action<IFeatureEventArgs> FeatureInsertedEvent;

        public event Action<IFeatureToBeEventArgs> FeatureToBeInsertedEvent;

        public event Action<IProgressArgs> ProgressEvent;

        public void Dispose()
        {
        }
    }

    public class Feature : IDisposable
    {
        public ClassDefinition ClassDefinition { get { throw new NotSupportedException(); } }

        public PropertyValueCollection PropertyValues { get { throw new NotSupportedException(); } }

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

    public class MappingClass
    {
        public MappingClass()
        {
        }

        public OSGeo.FDO.Filter.Filter Filter { get; set; }

        public MappingPropertyCollection MappingProperties { get { throw new NotSupportedException(); } }

        public OSGeo.FDO.Filter.Filter ReverseFilter { get { throw new NotSupportedException(); } }

        public string SourceClassName { get; set; }

        public string TargetClassName { get; set; }
    }

    public class MappingClassCollection : IEnumerable<MappingClass>
    {
        public int Count { get { throw new NotSupportedException(); } }

        public void Add(MappingClass value)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<MappingClass> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        public void Remove(MappingClass value)
        {
            throw new NotSupportedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MappingConfiguration
    {
        public MappingConfiguration()
        {
        }

        public string LogFile { set { throw new NotSupportedException(); } }

        public MappingSchemaCollection MappingSchemas { get { throw new NotSupportedException(); } }

        public int Options { set { throw new NotSupportedException(); } }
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

        public OSGeo.FDO.Expression.Expression TargetExpression { get { throw new NotSupportedException(); } }

        public string TargetPropertyName { get; set; }

        public string TargetUnits { get; set; }
    }

    public class MappingPropertyCollection : IEnumerable<MappingProperty>
    {
        public int Count { get { throw new NotSupportedException(); } }

        public MappingProperty this[int index] { get { throw new NotSupportedException(); } }

        public void Add(MappingProperty value)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<MappingProperty> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MappingSchema
    {
        public MappingSchema()
        {
        }

        public MappingClassCollection MappingClasses { get { throw new NotSupportedException(); } }

        public string SourceSchemaName { get; set; }

        public string TargetSchemaName { get; set; }

        public string GetSpatialFilter(out SpatialOperations spatialOperation)
        {
            throw new NotSupportedException();
        }

        public void SetSpatialFilter(SpatialOperations spatialOperation, string filter)
        {
            throw new NotSupportedException();
        }
    }

    public class MappingSchemaCollection
    {
        public void Add(MappingSchema value)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }
    }
}
