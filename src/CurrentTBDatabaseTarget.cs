/*
 * Acts as the exchange target that writes imported features into the active document's database
 * during one exchange run. PreExchange must run first. It resets the counters, creates the
 * bounding cube, detaches the client feature rules, turns server-side rules off and opens a
 * transaction. Each source then goes through PreExchangeSource, which registers it, adds class-ID
 * mappings and opens its own transaction, and then through PostExchangeSource, which commits or
 * rolls back and adds to the inserted total. PostExchange restores the rule state and logs the
 * summary. The document, the connections and the data models are resolved lazily and cached in
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Graphic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Data.Provider.FDO;
using Autodesk.Map.IM.Data.Provider.FDO.FeatureServiceWrapper;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.ModelEnabling;
using Autodesk.Gis.Map.Platform;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Gis.Map.Platform.ModelingService;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Common;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Runtime;
using OSGeo.FDO.Schema;
using OSGeo.FDO.Expression;
using System.Data;
using Autodesk.Map.IM.FeatureRules;
using Autodesk.Map.IM.Forms;
using System.Globalization;
using JetBrains.Annotations;
using Autodesk.Map.IM.Utilities;
using OSGeo.MapGuide;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using OSGeo.FDO.Geometry;
using Autodesk.Map.IM.CIP;
using Autodesk.Map.IM.CIP.Waypoints;

namespace Autodesk.Map.IM.Exchange.AddData
{
    public class CurrentTBDatabaseTarget : TopobaseTargetBase, IAddDataTarget
    {

        #region Private Variables

        /// <summary>
        /// Sources registered by PreExchangeSource in the current run. ValidateExchange and the
        /// waypoint summary read them, and PreExchange and Cleanup empty the list.
        /// </summary>
        List<IAddDataSource> _sources = new List<IAddDataSource>();
        /// <summary>
        /// Client-side rules detached in PreExchange and re-attached in PostExchange. Null when no
        /// rule plug-in handler was found.
        /// </summary>
        private ICollection<IRuleEntity> _suppressedRules;
        /// <summary>
        /// True when server-side rules were already off before PreExchange, so PostExchange leaves
        /// them off instead of turning them back on.
        /// </summary>
        private bool _serverSideFeatureRulesAlreadyDisabled;
        /// <summary>
        /// The open transaction, if any. It is set to null after each commit or rollback attempt,
        /// whether that attempt succeeds or fails.
        /// </summary>
        private Transaction _transaction;
        /// <summary>
        /// PreExchangeSource resets this to false. It becomes true only when PostExchangeSource
        /// commits without an exception, and a failed commit or rollback in PostExchange clears it.
        /// </summary>
        private bool _commitSucceeded;
        private TBDataModelCollection _dataModels;
        /// <summary>
        /// Union of the feature envelopes seen by FeatureToBeInserted. PreExchange creates it, so
        /// it stays null until a PreExchange finds a connection and a document.
        /// </summary>
        private BoundingCube _boundingCube;
        private TBConnection _tbConnection;
        private Document _tbDocument;
        private OSGeo.FDO.Connections.IConnection _internalMsConnection;
        /// <summary>
        /// Running total of inserted features. PreExchange resets it, and PostExchangeSource adds
        /// to it only after a successful commit.
        /// </summary>
        private long _insertedFeatureCount;
        #endregion Private Variables

        public CurrentTBDatabaseTarget()
        {


        }

        #region General

        public string Name
        {
            get { return "Topobase"; }
        }

        /// <summary>
        /// Loads the data models on first access from TBConnection and the modeling-service
        /// connection, then caches them. A model-enabler initialization failure is logged and
        /// rethrown unchanged. Any other exception is logged and wrapped in AddDataException with
        /// the same message. Logging is skipped when Manager is null, but the exception still
        /// propagates.
        /// </summary>
        [CanBeNull]
        public TBDataModelCollection DataModels
        {
            get
            {
                try
                {
                    if (null == _dataModels)
                    {
                        Autodesk.Gis.Map.Platform.ModelingService.IConnection msconn =
                            (Autodesk.Gis.Map.Platform.ModelingService.IConnection)Connection;
                        _dataModels = new TBDataModelCollection(TBConnection, msconn);
                        _dataModels.Load();
                    }
                }
                catch (ModelEnablerInitializationFailedException e)
                {
                    if (this.Manager != null)
                    {
                        this.Manager.Logger.LogError(Resources.CANT_LOAD_DATAMODEL_INFO + "\r\n" + e.Message);
                    }

                    // A bare throw keeps the original exception type and stack trace, so callers
                    // can catch this failure by its own type.
                    throw;
                }
                catch (System.Exception e)
                {
                    if (this.Manager != null)
                    {
                        this.Manager.Logger.LogError(Resources.CANT_LOAD_DATAMODEL_INFO + "\r\n" + e.Message);
                    }
                    throw new AddDataException(Resources.CANT_LOAD_DATAMODEL_INFO + "\r\n" + e.Message, e);
                }
                return _dataModels;
            }
        }

        #endregion General

        #region ITarget

        /// <summary>
        /// On first read, falls back to the connection of TBDocument. That read can throw when
        /// there is no active document. The protected setter lets derived classes supply a
        /// connection directly.
        /// </summary>
        public override TBConnection TBConnection
        {
            get
            {
                if (null == _tbConnection)
                {
                    _tbConnection = this.TBDocument.Connection;
                }
                return _tbConnection;
            }
            protected set { _tbConnection = value; }
        }

        /// <summary>
        /// Resolves the active application's active document once and caches it. Instead of
        /// returning null, it throws AddDataException when either the application or the document
        /// is missing.
        /// </summary>
        public override Document TBDocument
        {
            get
            {
                if (null == _tbDocument)
                {
                    Autodesk.Map.IM.Forms.Application application = Autodesk.Map.IM.Forms.Application.Active;

                    if (null == application)
                    {
                        throw new AddDataException(Resources.IMTargetCannotLocateAnActiveApplication);
                    }

                    Document activeDocument = application.Documents.Active;

                    if (null == activeDocument)
                    {
                        throw new AddDataException(Resources.IMTargetCannotLocateAnActiveIndustryModel);
                    }

                    _tbDocument = activeDocument;
                }
                return _tbDocument;
            }
            protected set { _tbDocument = value; }
        }

        /// <summary>
        /// Translates the document's feature source into a resource identifier, gets the FDO
        /// connection for it from the feature service, and looks up the modeling-service connection
        /// registered for that FDO connection. If none is found, a ModelEnabler initializes the
        /// modeling service for this connection and the lookup is repeated. The result is cached,
        /// and it stays null if the second lookup also finds nothing.
        /// </summary>
        [CanBeNull]
        public override OSGeo.FDO.Connections.IConnection Connection
        {
            get
            {
                if (null == this._internalMsConnection)
                {
                    MgResourceIdentifier msResIdentifier = FeatureServiceManagerFactory.Instance.CurrentFeatureService.GetTranslatedFeatureSourceIdentifer(this.TBConnection.FeatureSource);
                    AcMapFeatureService acMapSv = AcMapServiceFactory.GetService(Autodesk.Gis.Map.Platform.ServiceType.FeatureService) as AcMapFeatureService;
                    var conn = acMapSv.GetFdoConnection(msResIdentifier);

                    this._internalMsConnection = ClassFactory.GetModelingServiceInstance().FindConnection(conn);

                    if (this._internalMsConnection == null)
                    {
                        var modelEnabler = new ModelEnabler(this.TBConnection, conn);
                        modelEnabler.InitializeModelingService();
                        this._internalMsConnection = ClassFactory.GetModelingServiceInstance().FindConnection(conn);
                    }
                }
                return this._internalMsConnection;
            }
        }

        public virtual long InsertedFeatureCount
        {
            get { return _insertedFeatureCount; }
        }

        /// <summary>
        /// Null until PreExchange has run with a valid connection and document.
        /// </summary>
        public Graphic.BoundingCube BoundingCube
        {
            get { return _boundingCube; }
        }
        #endregion


        #region IAddDataTarget

        /// <summary>
        /// Widens the bounding cube with the envelope of a feature's geometry before the feature is
        /// inserted. It returns without a change when the class is not a feature class, when the
        /// geometry value is missing or null, or when no geometry can be built from the FGF bytes.
        /// Every FDO object obtained here, including the feature from args, is disposed by the
        /// nested using blocks.
        /// </summary>
        public void FeatureToBeInserted(IFeatureToBeEventArgs args, MappingClass mpCls)
        {
            using (Autodesk.Gis.Map.Platform.DataExchange.Feature feature = args.Feature)
            {
                using (OSGeo.FDO.Schema.FeatureClass featClss = feature.ClassDefinition as OSGeo.FDO.Schema.FeatureClass)
                {
                    if (featClss == null)
                        return;

                    using (PropertyValueCollection propValsColl = feature.PropertyValues)
                    {
                        using (GeometricPropertyDefinition geoPropertyDef = featClss.GeometryProperty)
                        {
                            using (PropertyValue propVal = propValsColl.FindItem(geoPropertyDef.Name))
                            {
                                if (null == propVal)
                                    return;

                                using (GeometryValue geoVal = propVal.Value as GeometryValue)
                                {
                                    if (geoVal == null || geoVal.IsNull())
                                        return;

                                    using (var fgfFac = new FgfGeometryFactory())
                                    {
                                        using (OSGeo.FDO.Geometry.IGeometry geometry = fgfFac.CreateGeometryFromFgf(geoVal.Geometry))
                                        {
                                            if (geometry == null)
                                                return;

                                            using (OSGeo.FDO.Geometry.IEnvelope envelope = geometry.Envelope)
                                            {
                                                // Only the X and Y extents of the envelope are
                                                // passed on, so any Z range of the geometry has no
                                                // effect on the cube.
                                                BoundingCube boundingCube = new BoundingCube(envelope.MinX, envelope.MinY, envelope.MaxX, envelope.MaxY);
                                                _boundingCube.UpdateBounds(boundingCube);
                                            }
                                        }
                                    }

                                }
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Does nothing per inserted feature; the inserted totals come from the statistics summed
        /// in PostExchangeSource.
        /// </summary>
        public void FeatureInserted(IFeatureEventArgs args, MappingClass mpCls)
        {
        }

        public override void PreExchange()
        {
            base.PreExchange();
            _insertedFeatureCount = 0;
            _sources.Clear();

            // Cleared before the early return below, so rules captured in an earlier run are not
            // carried into this one.
            _suppressedRules = null;

            // The TBDocument getter throws instead of returning null. This check therefore mainly
            // catches a document whose connection is null, or values set through the protected
            // setters.
            if ((null == this.TBConnection) || (null == this.TBDocument))
            {
                return;
            }

            this._boundingCube = new BoundingCube();

            // 1. Deactivate all feature rule archives to speed up the exchange process.
            FeatureRulePlugInHandler featureRulesPlugInHandler = Extensions.GetFeatureRulesPlugInHandler(this.TBConnection);

            if (null != featureRulesPlugInHandler)
            {
                RuleEngine engine = featureRulesPlugInHandler.Engine;
                // The rule list is read before DetachRules, so that PostExchange can re-attach the
                // same rules one by one.
                _suppressedRules = engine.GetRules();
                engine.DetachRules();
            }
            else
            {
                _suppressedRules = null;
            }

            // 2. Deactivate server side feature rules to speed up the exchange process.
            _serverSideFeatureRulesAlreadyDisabled = this.TBConnection.GetServerSideFeatureRulesState() == false;

            if (false == _serverSideFeatureRulesAlreadyDisabled)
            {
                this.TBConnection.SetServerSideFeatureRulesState(false);
            }

            // 3. Dispose any outstanding transaction and start a new transaction.
            if (null != _transaction)
            {
                // A leftover transaction is committed, not rolled back. Any error is ignored so
                // that a new transaction can still be started.
                try
                {
                    _transaction.Commit();
                }
                catch
                {
                    // Swallow exception occured during disposal.
                }

                _transaction = null;
            }

                // This transaction holds any work done before the first source. PreExchangeSource
                // commits it and opens a fresh one.
                _transaction = this.TBConnection.BeginTransaction();

              
        }

        /// <summary>
        /// Commits or rolls back the exchanged data, re-attaches the suppressed feature rules
        /// and logs a summary of the exchange.
        /// </summary>
        /// <param name="toCommit">Roll back data even if they changed if toCommit equals false.</param>
        public void PostExchange(bool toCommit)
        {
            // Without a Manager the transaction is closed and the rules are restored, but no
            // summary is logged.
            if (null == this.TBConnection) { return; }
            // 1. Dispose transaction.
            if (null != _transaction)
            {
                try
                {
                    // Commit if toCommit is true, or rollback if it is false.
                    if (toCommit)
                    {
                        _transaction.Commit();
                    }
                    else
                    {
                        _transaction.Rollback();
                    }
                }

                catch
                {
                    // A failed final commit or rollback marks the run as unsuccessful, but the
                    // rule and state restoration below still runs.
                    _commitSucceeded = false;
                    // Swallow exception occured during disposal.
                }

                _transaction = null;
            }

            _transaction = null;

            // 2. Re-attach all anttached rules.
            FeatureRulePlugInHandler featureRulesPlugInHandler = Extensions.GetFeatureRulesPlugInHandler(this.TBConnection);

            if (null != featureRulesPlugInHandler)
            {
                RuleEngine engine = featureRulesPlugInHandler.Engine;

                // Re-attaches each rule captured in PreExchange, then drops the list.
                foreach (IRuleEntity ruleEntity in _suppressedRules)
                {
                    engine.AttachRule(ruleEntity);
                }

                _suppressedRules = null;
            }

            // 3. Reset server side ffeature rules state.
            if (_serverSideFeatureRulesAlreadyDisabled == false)
            {
                // Turned back on only when PreExchange found the rules enabled.
                this.TBConnection.SetServerSideFeatureRulesState(true);
            }

            if (null == this.Manager) { return; }
            // 4. Sumarize info. collected from all Addata maybe
            Manager.Logger.LogInformation("______________________________________________");
            Manager.Logger.LogInformation(Resources.Summary);

            // The total covers only sources whose commit succeeded, as summed by
            // PostExchangeSource.
            if (toCommit == true)
            {
                Manager.Logger.LogInformation(
                    string.Format(
                        Resources.TotalImportedFeatures, _insertedFeatureCount
                    )
                );
            }
            else
            {
                Manager.Logger.LogInformation(Resources.ImportCanceled);
            }

            // Reports this run's source count, providers, schema counts, schema names and
            // duplicate connections to the waypoint collector.
            CollectCIPWaypoints(this._sources);
        }

        /// <summary>
        /// Clears only the source list. Transaction and rule state are restored by PostExchange,
        /// not here.
        /// </summary>
        public override void Cleanup()
        {
            _sources.Clear();
        }

        /// <summary>
        /// Registers the source and points its mapping at the IndustryModelSchema target. For each
        /// mapped utility feature class it adds a constant mapping that writes the attribute class
        /// ID into the class-ID property. It then commits any open transaction and starts one for
        /// this source. When Manager is null, none of this happens, including the new transaction.
        /// </summary>
        public void PreExchangeSource(IAddDataSource source)
        {
            if (null == this.Manager) { return; }

            _sources.Add(source);

            source.SchemaMapping.TargetSchemaName = "IndustryModelSchema";

            // The reverse mapping's source schema is set only when the source does not use its
            // default reverse mapping.
            if (false == source.IsReverseMappingDefault)
            {
                source.ReverseSchemaMapping.SourceSchemaName = "IndustryModelSchema";
            }

            // set the origClassID for each feature class.
            Autodesk.Gis.Map.Platform.ModelingService.IConnection conn = Connection as Autodesk.Gis.Map.Platform.ModelingService.IConnection;
            ISchema exchangeSchema = conn.SchemaCollection["IndustryModelSchema"];

            foreach (MappingClass mpClass in source.SchemaMapping.MappingClasses)
            {
                string className = mpClass.TargetClassName;
                // Classes without a target name, or whose target is not a utility feature class,
                // get no class-ID mapping.
                if (string.IsNullOrEmpty(className))
                    continue;

                UtilityFeatureClass utilityFC = UtilityFeatureClassFactory.GetInstance(this.TBConnection.FeatureClasses.Get(className));
                if (null == utilityFC)
                    continue;

                var msClass = exchangeSchema.ClassCollection.FindItem(className);
                // Looks up the exchange-schema property that corresponds to the F_CLASS_ID_ATTR
                // column of the geometry feature class.
                var propertyName = msClass.GetPropertyNameByFullFdoName(utilityFC.GeomFeatureClass.Name, "F_CLASS_ID_ATTR");

                // The expression is the attribute class ID written as an invariant-culture
                // literal, so ID 1234 becomes the constant expression 1234 for every imported
                // feature of this class.
                MappingProperty classIdMapping = new MappingProperty
                {
                    Expression = Expression.Parse(utilityFC.AttrFeatureClass.ID.ToString(CultureInfo.InvariantCulture)),
                    TargetPropertyName = propertyName
                };
                mpClass.MappingProperties.Add(classIdMapping);
            }

            // Dispose any outstanding transaction and start a new transaction.
            if (null != _transaction)
            {
                // Commits whatever the previous transaction holds before this source gets its own
                // transaction, and ignores any error.
                try
                {
                    _transaction.Commit();
                }
                catch
                {
                    // Swallow exception occured during disposal.
                }

                _transaction = null;
            }

                _transaction = this.TBConnection.BeginTransaction();
     

            // Reset so that a successful commit from an earlier source cannot count for this one.
            _commitSucceeded = false;
        }

        /// <summary>
        /// Adds the inserted counts from the per-class statistics only when the commit succeeds, so
        /// rolled-back sources and failed commits do not count toward the summary total. Errors
        /// from commit or rollback are not rethrown.
        /// </summary>
        public void PostExchangeSource(bool toCommit)
        {
            if (null == this.Manager) { return; }

            if (null != _transaction)
            {
                try
                {
                    if (toCommit)
                    {
                        _transaction.Commit();
                        _commitSucceeded = true;
                    }
                    else
                    {
                        _transaction.Rollback();
                    }
                }
                catch
                {
                    // Swallow exception occured during disposal.
                }

                _transaction = null;
            }

            _transaction = null;

            if (toCommit && _commitSucceeded)
            {
                // Adds InsertedFeatureCount for every class entry; for example, entries with 5 and
                // 7 add 12 to the running total.
                foreach (KeyValuePair<string, DataExchangeUtil.ClassImportInformation> kvp in Manager.DataExchangeUtil.Statisticformation)
                {
                    DataExchangeUtil.ClassImportInformation classImportInformation = kvp.Value;
                    _insertedFeatureCount += classImportInformation.InsertedFeatureCount;
                }
            }
        }

        /// <summary>
        /// Runs the topology check if the commit succeeded, no Topobase source
        /// was exchanged and no job is selected.
        /// </summary>
        public void ValidateExchange()
        {
            if (null == Manager) return;
    
            // A TopobaseSource anywhere in the list is enough to skip the topology check.
            bool hasTBSource = false;
            foreach (IAddDataSource source in _sources)
            {
                if (source is TopobaseSource)
                {
                    hasTBSource = true;
                    break;
                }
            }

            bool jobSelected = TBConnection.IsJobEnabled && null != TBConnection.Jobs.Selected;

            // _commitSucceeded reflects only the last PostExchangeSource call, because
            // PreExchangeSource resets it for each source.
            if (_commitSucceeded == true && hasTBSource == false && !jobSelected)
            {
                // Initialize topologies.
                InitializeTopologies();

                // Finally run topology check.
                RunTopologyChecker();
            }
        }
        #endregion

        /// <summary>
        /// Maps the exchange-schema attribute name back to its original property name and keeps
        /// only the part after the last dot before asking the base class. For example, an original
        /// name GEOM.COLOR becomes COLOR, and a name without a dot is passed through unchanged.
        /// </summary>
        public override Domain GetAttributeValueDomain(string featClassName, string attrName)
        {
            Autodesk.Gis.Map.Platform.ModelingService.IConnection conn = (Autodesk.Gis.Map.Platform.ModelingService.IConnection)Connection;
            ISchema exchangeSchema = conn.SchemaCollection["IndustryModelSchema"];
            var msClass = exchangeSchema.ClassCollection.FindItem(featClassName);
            var realAttrName = msClass.GetOriginalPropertyName(attrName); 
            if (realAttrName.Contains("."))
            {
                realAttrName = realAttrName.Substring(realAttrName.LastIndexOf(".")+1);
            }
            return base.GetAttributeValueDomain(featClassName, realAttrName);
        }

        /// <summary>
        /// Builds per-source metrics for the waypoint collector. The provider-name and schema-name
        /// sequences are lazy LINQ queries, evaluated only when they are enumerated. The schema
        /// counts are built into a list immediately.
        /// </summary>
        private static void CollectCIPWaypoints(ICollection<IAddDataSource> addDataSources)
        {
            int addDataSourceCount = addDataSources.Count;
            IEnumerable<string> sourceProviderNames = addDataSources.Select(x => x.ConnectionInfo.ProviderName);
            List<int> sourceClassCount = addDataSources.Select(x => x.GetSchemaList().Count).ToList();
            IEnumerable<string> sourceSchemaNames = addDataSources.Select(x => x.SchemaMapping.SourceSchemaName);

            // calculation duplicated connections
            int duplicateConnectionCount = 0;
            // Counts sources whose connection string already appeared earlier in the list, using
            // ordinal, case-sensitive comparison; for example, strings A, B, A, A give a count of
            // 2.
            HashSet<string> existedConnectionStrings = new HashSet<string>();
            foreach (var source in addDataSources)
            {
                string connectionString = source.ConnectionInfo.ConnectionString;
                if (existedConnectionStrings.Contains(connectionString))
                {
                    duplicateConnectionCount++;
                }
                else
                {
                    existedConnectionStrings.Add(connectionString);
                }
            }

            // transform data into waypoints
            AddDataWP.SetWaypoint(addDataSourceCount, sourceProviderNames, sourceClassCount, sourceSchemaNames, duplicateConnectionCount);
        }
    }
}
