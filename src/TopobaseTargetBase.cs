using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.AreaTopology;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Tools.Extensions;
using Autodesk.Map.IM.Data.Doc.Topologies;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Data.MetaData;
using Autodesk.Map.IM.Data.Util;
using Autodesk.Map.IM.FeatureRules;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.IM.Graphic;
using Autodesk.Map.IM.LogicalTopology;
using Autodesk.Map.IM.LogicalTopology.FeatureRules;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.TopologyExplorer;
using Autodesk.Map.IM.TopologyExplorer.Area;
using Autodesk.Map.IM.TopologyExplorer.Logical;
using Autodesk.Map.IM.Utilities;
using FdoExpressionDataValue = OSGeo.FDO.Expression.DataValue;
using FdoExpressionBLOBValue = OSGeo.FDO.Expression.BLOBValue;
using FdoExpressionBooleanValue = OSGeo.FDO.Expression.BooleanValue;
using FdoExpressionByteValue = OSGeo.FDO.Expression.ByteValue;
using FdoExpressionCLOBValue = OSGeo.FDO.Expression.CLOBValue;
using FdoExpressionDateTimeValue = OSGeo.FDO.Expression.DateTimeValue;
using FdoExpressionDecimalValue = OSGeo.FDO.Expression.DecimalValue;
using FdoExpressionDoubleValue = OSGeo.FDO.Expression.DoubleValue;
using FdoExpressionInt16Value = OSGeo.FDO.Expression.Int16Value;
using FdoExpressionInt32Value = OSGeo.FDO.Expression.Int32Value;
using FdoExpressionInt64Value = OSGeo.FDO.Expression.Int64Value;
using FdoExpressionSingleValue = OSGeo.FDO.Expression.SingleValue;
using FdoExpressionStringValue = OSGeo.FDO.Expression.StringValue;
using FdoSchemaDataType = OSGeo.FDO.Schema.DataType;
using TBAttribute = Autodesk.Map.IM.Data.Attribute;
using Autodesk.Gis.Map.Platform.SyncService;
using System;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// This abstract class can be used by all the implementations of AddDataTarget for analysis and cleanup purposes.
    /// </summary>
    public abstract class TopobaseTargetBase
    {
        #region Public Properties

        /// <summary>
        /// For internal use only
        /// </summary>
        public AddDataManager Manager { get; set; }

        /// <summary>
        /// Not applicable anymore
        /// </summary>
        [System.Obsolete("This property is not available anymore, please implement your own property.",true)]
        public string Description { get; set; }

		/// <summary>
		/// For internal use only
		/// </summary>
		public virtual TBConnection TBConnection { get; protected set; }

        /// <summary>
        /// For internal use only
        /// </summary>
        public virtual Document TBDocument { get; protected set; }

        /// <summary>
        /// For internal use only
        /// </summary>
        public virtual OSGeo.FDO.Connections.IConnection Connection { get; protected set; }

        /// <summary>
        /// Gets a collection of <see cref="AreaTopologyCheckerData"/> that contains information about the errors found in the respective area topologies during the import.
        /// The list contains an entry for every area topology that had at least one error.
        /// </summary>
        public ICollection<AreaTopologyCheckerData> AreaTopologiesWithErrors
        {
            get
            {
                return _areaTopologiesWithErrors;
            }
        }

        /// <summary>
        /// Gets a collection of <see cref="LogicalTopologyCheckerData"/> that contains information about the errors found in the respective logical topologies during the import.
        /// The list contains an entry for every logical topology that had at least one error.
        /// </summary>
        public  ICollection<LogicalTopologyCheckerData> LogicalTopologiesWithErrors
        {
            get
            {
                return _logicalTopologiesWithErrors;
            }
        }

        /// <summary>
        /// Gets the names of the feature classes for utilities that have an associated attribute feature class.
        /// </summary>
        public virtual IEnumerable<string> UtilityAttributeFeatureClassNames
        {
            get
            {
                // With no connection this returns null instead of an empty sequence, so callers
                // need to check for null.
                if (TBConnection == null)
                    return null;

                // Passing true selects utility classes that have an attribute feature class.
                // UtilityGeometryFeatureClassNames passes false for the plain geometry classes.
                return UtilityFeatureClassUtil.GetUtlityFeatureClassNames(TBConnection, true);
            }
        }

        /// <summary>
        /// Gets the names of the feature classes for utilities that do not have an associated attribute feature class (plain geometry).
        /// </summary>
        public virtual IEnumerable<string> UtilityGeometryFeatureClassNames
        {
            get
            {
                if (TBConnection == null)
                    return null;

                return UtilityFeatureClassUtil.GetUtlityFeatureClassNames(TBConnection, false);
            }
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        public event AreaTopologyErrorCallback AreaTopologyErrors;

        /// <summary>
        /// For internal use only
        /// </summary>
        public event LogicalTopologyErrorCallback LogicalTopologyErrors;
        #endregion

        /// <summary>
        /// For internal use only
        /// </summary>
        public class AreaTopologyErrorEventArgs : System.EventArgs
        {
            private AreaTopologyCheckerData _checkerData;

            internal AreaTopologyErrorEventArgs(AreaTopologyCheckerData checkerData)
            {
                _checkerData = checkerData;
            }

            /// <summary>
            /// For internal use only
            /// </summary>
            public AreaTopologyCheckerData TopologyCheckerData
            {
                get
                {
                    return _checkerData;
                }
            }
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        public class LogicalTopologyErrorEventArgs : System.EventArgs
        {
            private LogicalTopologyCheckerData _checkerData;

            internal LogicalTopologyErrorEventArgs(LogicalTopologyCheckerData checkerData)
            {
                _checkerData = checkerData;
            }

            /// <summary>
            /// For internal use only
            /// </summary>
            public LogicalTopologyCheckerData TopologyCheckerData
            {
                get
                {
                    return _checkerData;
                }
            }
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        public delegate void AreaTopologyErrorCallback(AreaTopologyErrorEventArgs args);

        /// <summary>
        /// For internal use only
        /// </summary>
        public delegate void LogicalTopologyErrorCallback(LogicalTopologyErrorEventArgs args);

        /// <summary>
        /// For internal use only
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public virtual int GetExchangeOptions(IAddDataSource source)
        {
            //These are are the default exchangeOptions that should be used by all the targets
            int exchangeOptions = 3094;
          
            //Some features are not supported for all sources, they can signal which features they are interested in during
            //the FDO exchange phase here.
            if (source != null)
                exchangeOptions = exchangeOptions | source.GetExchangeOptions();

            return exchangeOptions;
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public virtual int GetMergeOptions(IAddDataSource source)
        {
            //These are are the default mergeOptions that should be used by all the targets
            int mergeOptions = 3607;

            //Some features are not supported for all sources, they can signal which features they are interested in during
            //the Topobase merge phase here.
            if (source != null)
                mergeOptions = mergeOptions | source.GetMergeOptions();

            return mergeOptions;
        }
        #region Public Methods

        /// <summary>
        /// For internal use only
        /// </summary>
        /// <param name="featClassName">The name of the feature class containing the attribute.</param>
        /// <param name="attrName">The name of the attribute to get the domain for.</param>
        /// <returns></returns>
        public virtual Domain GetAttributeValueDomain(string featClassName, string attrName)
        {
            if (TBConnection == null)
                return null;

            // Both Contains checks and the null checks after the indexers mean that an unknown
            // class or attribute name returns null instead of throwing.
            if (!TBConnection.FeatureClasses.Contains(featClassName))
                return null;

            FeatureClass featClass = TBConnection.FeatureClasses[featClassName];
            if (featClass == null)
                return null;

            if (!featClass.Attributes.Contains(attrName))
                return null;

            TBAttribute featClassAttribute = featClass.Attributes[attrName];
            if (featClassAttribute == null)
                return null;

            //If the feature class is a child in the relation and the attribute is the parent key, then it
            //is reasonable to assume that the attribute has a domain
            foreach (Relation relation in featClass.ParentRelations)
            {
                // A domain is returned only for a relation whose parent key is the ID column and
                // whose child column is this attribute on this feature class. The first matching
                // relation wins.
                if (relation.ParentDomain != null && relation.ParentColumnName == "ID" &&
                    relation.ChildTableName == featClass.Name && relation.ChildColumnName == featClassAttribute.Name)
                {
                    return relation.ParentDomain;
                }
            }
            return null;
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        /// <param name="featClassName"></param>
        /// <returns></returns>
        public IEnumerable<string> GetModelNames(string featClassName)
        {
            if (TBConnection == null)
                return null;

            if (!TBConnection.FeatureClasses.Contains(featClassName))
                return null;

            // Contains was checked just above, so Get is expected to find the class here.
            FeatureClass featClass = TBConnection.FeatureClasses.Get(featClassName);

            FeatureClass modelFc = featClass.ModelFeatureClass;
            // Null here means the feature class has no model feature class. That is different from
            // an empty list of model names.
            if (modelFc == null)
                return null;

            FeatureList modelFeatList = modelFc.GetFeatures();
            List<string> modelNames = new List<string>();
            foreach (Feature modelFeature in modelFeatList)
            {
                // Each model feature contributes its MODEL_NAME value in the order GetFeatures
                // returns them. Duplicate names are kept, and an empty model class yields an empty
                // list instead of null.
                modelNames.Add(modelFeature.Attributes.Get("MODEL_NAME").ValueString);
            }

            return modelNames;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// For internal use only
        /// </summary>
        /// <param name="errorMsg"></param>
        protected void CacheFailure(string errorMsg)
        {
            // Counts each distinct message text. Messages that differ by even one character are
            // counted under separate keys.
            if (!failureCountByType.ContainsKey(errorMsg))
            {
                failureCountByType.Add(errorMsg, 1);
            }
            else
            {
                failureCountByType[errorMsg]++;
            }
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        /// <param name="geom"></param>
        /// <param name="featClass"></param>
        /// <returns></returns>
        protected bool CheckGeometryConsistency(Graphic.Geometry geom, FeatureClass featClass)
        {
            if (geom == null || featClass == null)
                return false;

            // 3D line and polygon classes expect the multi geometry types, while 2D classes expect
            // the single types. Point classes accept a Point for both 2D and 3D.
            switch (featClass.Type)
            {
                case FeatureClassType.EnumLineString3D:
                    return geom is MultiLineString;
                case FeatureClassType.EnumPolygon3D:
                    return geom is MultiPolygon;
                case FeatureClassType.EnumLineString2D:
                    return geom is LineString;
                case FeatureClassType.EnumPoint2D:
                case FeatureClassType.EnumPoint3D:
                    return geom is Point;
                case FeatureClassType.EnumPolygon2D:
                    return geom is Polygon;
            }

            // Any feature class type not listed above is treated as inconsistent, so geometry for
            // such classes is always rejected.
            return false;
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        public virtual void PreExchange()
        {
            // Clearing both results before an exchange ensures that errors from an earlier import
            // are not reported for this one until RunTopologyChecker fills them again.
            _areaTopologiesWithErrors = null;
            _logicalTopologiesWithErrors = null;
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        public virtual void Cleanup()
        {
        }

        #endregion

        /// <summary>
        /// Create a Sync Target provider, which may be used to evaluate map pane content.
        /// </summary>
        public ISyncTargetProvider CreateSyncTargetProvider()
        {
            return NewSyncTargetProvider();
        }

        /// <summary>
        /// This factory method is only intended to create the provider. This allows derived classes to customize the provider creation.
        /// The getter {<see cref="CreateSyncTargetProvider"/>} calls this method internally to create the provider.
        /// </summary>
        /// <returns>A Sync Target provider based on the current data provider.</returns>
        protected virtual ISyncTargetProvider NewSyncTargetProvider()
        {
            // The provider is built from the FDO Connection, not from TBConnection. A derived
            // class that sets only TBConnection would need to override this.
            return SyncIMTargetProvider.CreateSyncProvider(Connection);
        }

        #region Protected Methods

        /// <summary>
        /// For internal use only
        /// </summary>
        /// <param name="fdoPropValue"></param>
        /// <param name="attr"></param>
        protected void FillAttributeValue(OSGeo.FDO.Commands.PropertyValue fdoPropValue, TBAttribute attr)
        {
            if (fdoPropValue.Value is FdoExpressionDataValue)
            {
                FdoExpressionDataValue fdoValue = (FdoExpressionDataValue)fdoPropValue.Value;

                // A null FDO value clears the attribute before the data type is inspected,
                // whatever the declared type is.
                if (fdoValue.IsNull())
                {
                    attr.Value = null;
                    return;
                }

                // Data types not listed here leave attr.Value unchanged. The same is true when the
                // property value is not a DataValue at all.
                switch (fdoValue.DataType)
                {
                    case FdoSchemaDataType.DataType_BLOB:
                        // BLOB and CLOB values are both assigned from their Data member.
                        attr.Value = ((FdoExpressionBLOBValue)fdoValue).Data;
                        break;
                    case FdoSchemaDataType.DataType_Boolean:
                        attr.Value = ((FdoExpressionBooleanValue)fdoValue).Boolean;
                        break;
                    case FdoSchemaDataType.DataType_Byte:
                        attr.Value = ((FdoExpressionByteValue)fdoValue).Byte;
                        break;
                    case FdoSchemaDataType.DataType_CLOB:
                        attr.Value = ((FdoExpressionCLOBValue)fdoValue).Data;
                        break;
                    case FdoSchemaDataType.DataType_DateTime:
                        attr.Value = ((FdoExpressionDateTimeValue)fdoValue).DateTime;
                        break;
                    case FdoSchemaDataType.DataType_Decimal:
                        attr.Value = ((FdoExpressionDecimalValue)fdoValue).Decimal;
                        break;
                    case FdoSchemaDataType.DataType_Double:
                        attr.Value = ((FdoExpressionDoubleValue)fdoValue).Double;
                        break;
                    case FdoSchemaDataType.DataType_Int16:
                        attr.Value = ((FdoExpressionInt16Value)fdoValue).Int16;
                        break;
                    case FdoSchemaDataType.DataType_Int32:
                        attr.Value = ((FdoExpressionInt32Value)fdoValue).Int32;
                        break;
                    case FdoSchemaDataType.DataType_Int64:
                        attr.Value = ((FdoExpressionInt64Value)fdoValue).Int64;
                        break;
                    case FdoSchemaDataType.DataType_Single:
                        attr.Value = ((FdoExpressionSingleValue)fdoValue).Single;
                        break;
                    case FdoSchemaDataType.DataType_String:
                        attr.Value = ((FdoExpressionStringValue)fdoValue).String;
                        break;
                }
            }
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        protected void InitializeTopologies()
        {
            if(TBConnection == null)
                return;
            
            foreach (Topology topology in TBConnection.Topologies)
            {
                // The defining feature classes are copied into a new list so the utility attribute
                // classes below can be added without changing the topology's own collection while
                // it is being enumerated.
                List<FeatureClass> featureClasses = new List<FeatureClass>(topology.DefiningFeatureClasses);
                foreach (FeatureClass definingFeatureClass in topology.DefiningFeatureClasses)
                {
                    UtilityFeatureClass[] utilityFeatureClasses = UtilityFeatureClassFactory.GetInstances(definingFeatureClass);
                    foreach (UtilityFeatureClass utilityFeatureClass in utilityFeatureClasses)
                    {
                        // Put adds the attribute feature class to the list. This way an import
                        // that only inserted attribute rows still marks the topology as changed.
                        featureClasses.Put(utilityFeatureClass.AttrFeatureClass);
                    }
                }

                // Only topologies that received new features in this import are initialized.
                // Untouched topologies are skipped, which keeps the cost of initialization tied to
                // what was actually imported.
                bool topologyHasInsertedFeatures = featureClasses.Any(LinqHasNewFeature);

                if (topologyHasInsertedFeatures)
                {
                    switch (topology.Type)
                    {
                        case TopologyType.Area:
                            // A new area Maintainance is created and disposed for each topology,
                            // so no maintenance state carries over from one topology to the next.
                            using (Autodesk.Map.IM.AreaTopology.Maintainance maintenance = new Autodesk.Map.IM.AreaTopology.Maintainance(TBConnection))
                            {
                                InitializeAreaTopology(maintenance, (Autodesk.Map.IM.Data.Doc.Topologies.AreaTopology) topology);
                            }
                            break;
                        case TopologyType.Logical:
                            using (Autodesk.Map.IM.LogicalTopology.Maintainance maintenance = new Autodesk.Map.IM.LogicalTopology.Maintainance(TBConnection))
                            {
                                Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology logicalTopology = (Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology)topology;
                                LogicalTopology.Initialization.ITopologyInitializationLogic logic = null;

                                // When no LogicalTopologyRules plug-in is registered, logic stays
                                // null and is still passed on to InitializeLogicTopology.
                                LogicalTopologyRules rules = TBConnection.GetFeatureRulePlugIn<LogicalTopologyRules>();
                                if (rules != null)
                                {
                                    logic = rules.GetInitializationLogicFor(logicalTopology);
                                }

                                InitializeLogicTopology(maintenance, logicalTopology, logic);
                            }
                            break;
                        default:
                            // Any topology type other than area or logical stops the whole loop
                            // with an exception. Topologies later in the collection are then not
                            // initialized.
                            throw new System.NotImplementedException();
                    }
                }
            }
        }
        /// <summary>
        /// Processes the <see cref="AreaTopology"/> using the specified <see cref="Autodesk.Map.IM.AreaTopology.Maintainance"/>.
        /// </summary>
        /// <param name="maintainance">The <see cref="Autodesk.Map.IM.AreaTopology.Maintainance"/> used to process the <see cref="AreaTopology"/>.</param>
        /// <param name="topology">The <see cref="AreaTopology"/> to process.</param>
        protected virtual void InitializeAreaTopology(Autodesk.Map.IM.AreaTopology.Maintainance maintainance, Autodesk.Map.IM.Data.Doc.Topologies.AreaTopology topology)
        {
            // With a null maintenance object nothing is initialized. No status display is passed,
            // so no progress is shown.
            if (maintainance != null)
                maintainance.InitializeTopology(topology, (IStatusDisplay)null);
        }

        /// <summary>
        /// Processes the <see cref="LogicalTopology"/> using the specified <see cref="Autodesk.Map.IM.LogicalTopology.Maintainance"/>.
        /// </summary>
        /// <param name="maintainance">The <see cref="Autodesk.Map.IM.LogicalTopology.Maintainance"/> used to process the <see cref="LogicalTopology"/>.</param>
        /// <param name="logicalTopology">The <see cref="LogicalTopology"/> to process.</param>
        /// <param name="logic">The <see cref="LogicalTopology.Initialization.ITopologyInitializationLogic"/> to use to detect sources and targets.</param>
        protected virtual void InitializeLogicTopology (Autodesk.Map.IM.LogicalTopology.Maintainance maintainance, Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology logicalTopology, Autodesk.Map.IM.LogicalTopology.Initialization.ITopologyInitializationLogic logic)
        {
            // A null logic is passed through unchanged to InitializeTopology.
            if (maintainance != null)
                maintainance.InitializeTopology(logicalTopology, logic, (IStatusDisplay)null);
        }
        /// <summary>
        /// Check the topologies we've augmented with new features for errors and cache the codition.
        /// </summary>
        protected void RunTopologyChecker()
        {
            if (TBConnection == null)
                return;

            bool errorsFound = false;
            AreaTopologyCheckerData areaTopologyData;
            LogicalTopologyCheckerData logicalTopologyData;

            // Fresh lists are created on every run, so results from an earlier import never mix
            // with this one. PreExchange sets these fields to null, so the
            // AreaTopologiesWithErrors and LogicalTopologiesWithErrors properties return null
            // between PreExchange and this call.
            _areaTopologiesWithErrors = new List<AreaTopologyCheckerData>();
            _logicalTopologiesWithErrors = new List<LogicalTopologyCheckerData>();

            foreach (Topology topology in TBConnection.Topologies)
            {
                areaTopologyData = null;
                logicalTopologyData = null;
                errorsFound = false;

                // This uses the same set of feature classes as InitializeTopologies, so the
                // checker looks at exactly the topologies that were initialized after the import.
                List<FeatureClass> featureClasses = new List<FeatureClass>(topology.DefiningFeatureClasses);
                foreach (FeatureClass definingFeatureClass in topology.DefiningFeatureClasses)
                {
                    UtilityFeatureClass[] utilityFeatureClasses = UtilityFeatureClassFactory.GetInstances(definingFeatureClass);
                    foreach (UtilityFeatureClass utilityFeatureClass in utilityFeatureClasses)
                    {
                        featureClasses.Put(utilityFeatureClass.AttrFeatureClass);
                    }
                }

                bool topologyHasInsertedFeatures = featureClasses.Any(LinqHasNewFeature);

                if (topologyHasInsertedFeatures)
                {
                    switch (topology.Type)
                    {
                        case TopologyType.Area:
                            areaTopologyData = AreaTopologyCheckerData.GetAreaTopologyExplorerData((Autodesk.Map.IM.Data.Doc.Topologies.AreaTopology)topology);
                            // An area topology is reported only when the checker finds errors and
                            // the topology also holds features, so a topology that finds errors
                            // but has no features is not added to the error list.
                            errorsFound = areaTopologyData.FindErrors() && areaTopologyData.HasFeatures;
                            break;
                        case TopologyType.Logical:
                            TopologyExplorer.Logical.DocumentPlugIn plugIn;
                            // The logical checker is reached through the document plug-in. If that
                            // plug-in cannot be resolved for TBDocument, logicalTopologyData stays
                            // null for this topology.
                            if (TopologyExplorer.Logical.DocumentPlugIn.TryGetPlugIn(TBDocument, out plugIn))
                            {
                                //perimeter is not relevant for reporting the errors here
                                logicalTopologyData = plugIn.FindErrorsForLogicalTopology((Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology)topology, (JobPerimeter)null, (IStatusDisplay)null);
                                // A logical topology counts as failed when the checker returns at
                                // least one error category. An empty category list means the
                                // topology is clean, and no event is raised for it.
                                errorsFound = logicalTopologyData.Categories.Count != 0;
                            }
                            break;
                        default:
                            // As in initialization, an unknown topology type stops the check with
                            // an exception. Results gathered so far stay in the lists.
                            throw new System.NotImplementedException();
                    }

                    if (errorsFound)
                    {
                        // The checker data is added to the list before the event fires, so a
                        // handler already sees this topology in the matching collection.
                        switch (topology.Type)
                        {
                            case TopologyType.Area:
                                _areaTopologiesWithErrors.Add(areaTopologyData);
                                fireAreaTopologyErrors(areaTopologyData);
                                break;
                            case TopologyType.Logical:
                                _logicalTopologiesWithErrors.Add(logicalTopologyData);
                                fireLogicalTopologyErrors(logicalTopologyData);
                                break;
                            default:
                                throw new System.NotImplementedException();
                        }
                    }
                }
            }
        }

        #endregion Protected Methods

        /// <summary>
        /// For internal use only
        /// </summary>
        public string CoordinateSystemCode
        {
            get {
                // Null is returned both when there is no connection and when the connection has no
                // default coordinate system.
                if (TBConnection == null || TBConnection.DefaultCoordinateSystem == null)
                    return null;

                return TBConnection.DefaultCoordinateSystem.Name;
            }
        }

        /// <summary>
        /// For internal use only
        /// </summary>
        public string CoordinateSystemWkt
        {
            get
            {
                // This follows the same null rules as CoordinateSystemCode. Only the returned
                // member differs.
                if (TBConnection == null || TBConnection.DefaultCoordinateSystem == null)
                    return null;

                return TBConnection.DefaultCoordinateSystem.Wkt;
            }
        }

        #region Private Members

        private void fireAreaTopologyErrors (AreaTopologyCheckerData checkerData)
        {
            // The handler is invoked directly. An exception thrown by a handler propagates into
            // RunTopologyChecker and stops the remaining topologies.
            if(AreaTopologyErrors != null)
            {
                AreaTopologyErrorEventArgs args = new AreaTopologyErrorEventArgs(checkerData);
                AreaTopologyErrors (args);
            }
        }

        private void fireLogicalTopologyErrors (LogicalTopologyCheckerData checkerData)
        {
            // Same rules as the area event: no arguments object is created when nobody subscribes.
            if (LogicalTopologyErrors != null)
            {
                LogicalTopologyErrorEventArgs args = new LogicalTopologyErrorEventArgs(checkerData);
                LogicalTopologyErrors(args);
            }
        }

        private bool LinqHasNewFeature(FeatureClass featureClass)
        {
            // This relies on Manager being set before topologies are initialized or checked.
            // Matching is by feature class name against the names the manager recorded during the
            // insert.
            return Manager.FeatureClassesWithInsertedFeatures.Contains(featureClass.Name);
        }

        /// <summary>
        /// Starts as an empty list, so the property is non-null before the first exchange. It
        /// becomes null after PreExchange, until the checker runs.
        /// </summary>
        private ICollection<AreaTopologyCheckerData> _areaTopologiesWithErrors =
            new List<AreaTopologyCheckerData>();

        private ICollection<LogicalTopologyCheckerData> _logicalTopologiesWithErrors=
            new List<LogicalTopologyCheckerData>();

        #endregion Private Members

        /// <summary>
        /// For internal use only
        /// </summary>
        protected Dictionary<string, int> failureCountByType = new Dictionary<string,int>();
    }
}
