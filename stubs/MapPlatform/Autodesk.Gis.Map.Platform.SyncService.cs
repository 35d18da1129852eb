// Stand-in for the outside namespace Autodesk.Gis.Map.Platform.SyncService.
using System;
using System.Collections.Generic;
using Autodesk.Gis.Map.Platform.DataExchange;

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
            throw new NotSupportedException();
        }
    }

    public static class SyncIMSourceProvider
    {
        public static ISyncSourceProvider CreateSyncProvider(OSGeo.FDO.Connections.IConnection connection)
        {
            throw new NotSupportedException();
        }
    }

    public static class SyncIMTargetProvider
    {
        public static ISyncTargetProvider CreateSyncProvider(OSGeo.FDO.Connections.IConnection connection)
        {
            throw new NotSupportedException();
        }
    }

    public class SyncService : IDisposable
    {
        public SyncService()
        {
        }

        public ISyncFeatureReader CheckedOutFeatures { get { throw new NotSupportedException(); } }

        public MappingConfiguration ExchangeConfiguration { set { throw new NotSupportedException(); } }

        public ISyncFeatureReader ModifiedFeatures { get { throw new NotSupportedException(); } }

        public MappingConfiguration ReverseExchangeConfiguration { set { throw new NotSupportedException(); } }

        public ISyncSourceProvider SourceProvider { set { throw new NotSupportedException(); } }

        public ISyncTargetProvider TargetProvider { set { throw new NotSupportedException(); } }

        public void Extract(DataExchangeService dataExchangeService, int updateType)
        {
            throw new NotSupportedException();
        }

        public void SynchronizeWithExpectedOperations(ExpectedSyncOperations expectedRelationOperationsByClass, Dictionary<long, int> expectedGeometryOperations, Dictionary<long, long> sourceGeometryFidToSourceFeatureClassId, Dictionary<long, long> sourceGeometryFidToAttributeFid, Dictionary<long, List<long>> audFidAttrToSourceGeometryFidToRemove, IEnumerable<string> sourceUtilityAttributeFcNames, IEnumerable<string> sourceUtilityGeometryFcNames, IEnumerable<string> targetUtilityAttributeFcNames, IEnumerable<string> targetUtilityGeometryFcNames)
        {
            throw new NotSupportedException();
        }

        public event Action<IFeatureToBeEventArgs> FeatureToBeInsertedEvent;

        public event Action<IFeatureToBeEventArgs> FeatureToBeUpdatedEvent;

        public void Dispose()
        {
        }
    }
}
