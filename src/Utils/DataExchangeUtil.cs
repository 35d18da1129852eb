// ////////////////////////////////////////////////////////////////////////////////
// using Statements
// ////////////////////////////////////////////////////////////////////////////////
using System;
using System.Collections.Generic;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Gis.Map.Platform.SyncService;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using OSGeo.FDO.Commands.SpatialContext;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Schema;

namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    //////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Data Exchange Utility class
    /// </summary>
    //////////////////////////////////////////////////////////////////////////////////
    public class DataExchangeUtil
    {

        /// <summary>
        /// delegate for progress update
        /// </summary>
        /// <param name="args"></param>
        public delegate void ProgressCallback(IProgressArgs args);
        // event for progress updating.
        public event ProgressCallback Progress;

        /// <summary>
        /// Raised from OnFeatureToBeInsertedBack and OnFeatureToBeUpdatedBack while a merge-back
        /// synchronization runs in the private Copy. Each call wraps the sync service's arguments
        /// together with Insert or Update, so one subscriber can see both kinds of write-back.
        /// </summary>
        public event Action<FeatureToBeSynchronizedEventArgs> FeatureToBeSynchronized;

        /// <summary>
        /// class Import informarion
        /// </summary>
        public class ClassImportInformation
        {
            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="sourceFeatureClassName"> source feature class name </param>
            public ClassImportInformation(String sourceFeatureClassName)
            {
                // The source name is fixed at construction because its setter is private. The
                // target name and both counters are filled in later by Copy and by the insert
                // event handlers.
                this.SourceFeatureClassName = sourceFeatureClassName;
            }
            /// <summary>
            /// get the source feature class name
            /// </summary>
            public String SourceFeatureClassName
            {
                get;
                private set;
            }

            /// <summary>
            /// get/set the entity imported count
            /// </summary>
            public long InsertingFeatureCount { get; set; }

            /// <summary>
            /// get/set the target field class name
            /// </summary>
            public String TargetFeatureClassName { get; set; }

            /// <summary>
            /// get/set the target import entity count
            /// </summary>
            public long InsertedFeatureCount { get; set; }

            /// <summary>
            /// return one combined string
            /// </summary>
            /// <param name="sourceFeatureClassName"></param>
            /// <param name="targetFeatureClassName"></param>
            /// <returns></returns>
            internal static String GetClassMappingDescription(
            string sourceFeatureClassName, string targetFeatureClassName)
            {
                // Builds the key under which _classImportInfo stores statistics, for example
                // "Pipe" and "WaterPipe" give "Pipe_to_WaterPipe". A name that is only whitespace
                // is rejected as well as null, and both cases throw ArgumentNullException.
                if (String.IsNullOrWhiteSpace(sourceFeatureClassName))
                {
                    throw new ArgumentNullException("sourceFeatureClassName");
                }

                if (String.IsNullOrWhiteSpace(targetFeatureClassName))
                {
                    throw new ArgumentNullException("targetFeatureClassName");
                }
                return String.Format("{0}_to_{1}",
                        sourceFeatureClassName, targetFeatureClassName);
            }
        }

        // merge option flag for handling duplicated sources
        private const int HandleDuplicateSourceMergeOption = 32;
        // update type for feature meta data
        private const int FeatureMetaDataUpdateType = 1;

        /// <summary>
        /// Path of a temporary file created by the constructor. The same path is given to the
        /// DataExchangeService and to both merge-back MappingConfigurations, so all passes write to
        /// one log.
        /// </summary>
        private readonly string _logFileName;
        /// <summary>
        /// Set only by the public Copy, and cleared in the finally blocks of Copy,
        /// GetExtractedFeatures and GetModifiedFeatures. The private Copy reads SupportsMergeBack
        /// from it, so that overload depends on the public Copy having set it first.
        /// </summary>
        private IAddDataSource _currentSource;
        /// <summary>
        /// Target that the insert event handlers forward each feature to. The public Copy and both
        /// Get...Features methods set it, and no shown code clears it afterwards.
        /// </summary>
        private IAddDataTarget _currentTarget;
        /// <summary>
        /// Recreated on every pass of the private Copy, including each recursive pass. It is keyed
        /// by target class name and holds the first mapping class seen for that target. The insert
        /// handlers look it up with the class name of the feature in the event arguments.
        /// </summary>
        private Dictionary<String, MappingClass> _classMappingInfo;
        /// <summary>
        /// Per-mapping statistics keyed by GetClassMappingDescription. Entries are only ever added,
        /// never replaced or removed here, so counts build up over every Copy run on the same
        /// instance.
        /// </summary>
        private readonly Dictionary<String, ClassImportInformation> _classImportInfo;

        /// <summary>
        /// Each instance gets its own temporary log file. The statistics dictionary is created once
        /// here, which is why it outlives individual Copy calls.
        /// </summary>
        public DataExchangeUtil()
        {
            _logFileName = System.IO.Path.GetTempFileName();
            _classImportInfo = new Dictionary<string, ClassImportInformation>();
        }

        /// <summary>
        /// Exposes the path of the temporary log file so callers can read what the exchange wrote.
        /// </summary>
        public string LogFile
        {
            get
            {
                return _logFileName;
            }
        }

        /// <summary>
        /// Returns the live dictionary rather than a snapshot, so a caller sees counts change while
        /// a copy is running.
        /// </summary>
        public IDictionary<String, ClassImportInformation> Statisticformation
        {
            get { return _classImportInfo; }
        }

        /// <summary>
        /// Create sync service
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="dataTarget"></param>
        /// <returns></returns>
        public static SyncService CreateSyncService(
            IAddDataSource dataSource,
            IAddDataTarget dataTarget)
        {
            // Builds a SyncService that has both an extract configuration and a merge-back
            // configuration. It throws before returning if the source or target is missing, or if
            // either direction's mapping has no classes.
            SyncService syncService = null;
            if (dataSource == null)
            {
                throw new System.Exception(Resources.NoDataSourceSpecified);
            }

            if (dataTarget == null)
            {
                throw new System.Exception(Resources.NoDataTargetSpecified);
            }

            syncService = new SyncService();
            // The providers must be created from the source and target objects, because the sync
            // service works through them and not through raw connections.
            syncService.SourceProvider = dataSource.CreateSyncSourceProvider();
            syncService.TargetProvider = dataTarget.CreateSyncTargetProvider();

            MappingSchema extractSchema = dataSource.SchemaMapping;
            // A mapping with zero classes is treated the same as no mapping at all, because
            // nothing could be exchanged.
            if (extractSchema == null || extractSchema.MappingClasses.Count == 0)
            {
                throw new System.Exception(Resources.UndefinedInputMappingRules);
            }

            // The extract's target schema and the merge-back's source schema are both given the
            // same fixed name. The two directions then refer to one schema on the target side,
            // whatever names the source's mappings carried.
            extractSchema.TargetSchemaName = "IndustryModelSchema";
            MappingSchema mergeBackSchema = dataSource.ReverseSchemaMapping;
            if (mergeBackSchema == null || mergeBackSchema.MappingClasses.Count == 0)
            {
                throw new System.Exception(Resources.UndefinedInputMappingRules);
            }
            mergeBackSchema.SourceSchemaName = "IndustryModelSchema";

            MappingConfiguration extractConfig = new MappingConfiguration();
            extractConfig.MappingSchemas.Add(extractSchema);
            // The target decides the options for each direction from the source. Exchange options
            // are used for extraction and merge options for the reverse configuration.
            extractConfig.Options = dataTarget.GetExchangeOptions(dataSource);
            syncService.ExchangeConfiguration = extractConfig;

            MappingConfiguration mergeBackConfig = new MappingConfiguration();
            mergeBackConfig.MappingSchemas.Add(mergeBackSchema);
            mergeBackConfig.Options = dataTarget.GetMergeOptions(dataSource);
            syncService.ReverseExchangeConfiguration = mergeBackConfig;

            return syncService;
        }

        /// <summary>
        /// Returns a filtered copy of the source's forward or reverse mapping. Classes with no
        /// target class and properties with no target property are dropped. Returns null when the
        /// source, the target or the raw mapping is missing. For the reverse direction it throws
        /// NotImplementedException if the source cannot merge back.
        /// </summary>
        internal MappingSchema GetValidSchemaMapping(IAddDataSource source, IAddDataTarget target, bool forExtract)
        {
            if (source == null || target == null)
            {
                return null;
            }

            MappingSchema rawSchemaMapping = null;
            if (forExtract)
            {
                rawSchemaMapping = source.SchemaMapping;
            }
            else
            {

                if (!source.SupportsMergeBack)
                {
                    throw new NotImplementedException(Resources.SourceNotSupportsMergeBack);
                }
                rawSchemaMapping = source.ReverseSchemaMapping;
            }

            if (rawSchemaMapping == null)
            {
                return null;
            }
            MappingSchema schemaMapping = new MappingSchema();
            MappingClassCollection schemaMappingClasses = schemaMapping.MappingClasses;
            Autodesk.Gis.Map.Platform.ModelingService.IConnection imSourceModelConnection =
                source.ConnectionInfo.Connection as Autodesk.Gis.Map.Platform.ModelingService.IConnection;

            schemaMapping.SourceSchemaName = rawSchemaMapping.SourceSchemaName;
            Autodesk.Gis.Map.Platform.ModelingService.IConnection imTargetModelConnection =
                target.Connection as Autodesk.Gis.Map.Platform.ModelingService.IConnection;
            schemaMapping.TargetSchemaName = rawSchemaMapping.TargetSchemaName;

            // This starting value is always replaced through the out parameter of
            // GetSpatialFilter.
            SpatialOperations spatialOperator = SpatialOperations.SpatialOperations_EnvelopeIntersects;
            string spatialFilter = rawSchemaMapping.GetSpatialFilter(out spatialOperator);
            // A spatial filter is copied only when one is defined. An empty string leaves the new
            // schema without a filter.
            if (!string.IsNullOrEmpty(spatialFilter))
            {
                schemaMapping.SetSpatialFilter(spatialOperator, spatialFilter);
            }

            MappingClassCollection mappingClasses = rawSchemaMapping.MappingClasses;
            foreach (MappingClass mappingClass in mappingClasses)
            {
                MappingPropertyCollection mappingProperties = mappingClass.MappingProperties;
                // A class whose target name is null or empty is dropped, along with all of its
                // properties.
                if (!string.IsNullOrEmpty(mappingClass.TargetClassName))
                {
                    MappingClass validMappingClass = new MappingClass();
                    MappingPropertyCollection validMappingProperties = validMappingClass.MappingProperties;
                    validMappingClass.SourceClassName = mappingClass.SourceClassName;
                    validMappingClass.TargetClassName = mappingClass.TargetClassName;
                    if (mappingClass.Filter != null)
                    {
                        validMappingClass.Filter = mappingClass.Filter;
                    }

                    foreach (MappingProperty mappingProperty in mappingProperties)
                    {
                        // Properties without a target name are skipped, so a partly mapped class
                        // keeps only the properties that are mapped.
                        if (!string.IsNullOrEmpty(mappingProperty.TargetPropertyName))
                        {
                            MappingProperty validMappingProperty = new MappingProperty();
                            // The source property name is copied only for a direct mapping. If the
                            // raw property had DefaultValue "0", or any Expression, the copy
                            // carries that default or expression and has no source name, so the
                            // value comes from it instead of a source column.
                            if (mappingProperty.DefaultValue == null &&
                                mappingProperty.Expression == null)
                            {
                                validMappingProperty.SourcePropertyName = mappingProperty.SourcePropertyName;
                            }
                            validMappingProperty.TargetPropertyName = mappingProperty.TargetPropertyName;
                            validMappingProperty.SourceUnits = mappingProperty.SourceUnits;
                            validMappingProperty.TargetUnits = mappingProperty.TargetUnits;
                            if (mappingProperty.DefaultValue != null)
                            {
                                validMappingProperty.DefaultValue = mappingProperty.DefaultValue;
                            }
                            if (mappingProperty.Expression != null)
                            {
                                validMappingProperty.Expression = mappingProperty.Expression;
                            }
                            validMappingProperties.Add(validMappingProperty);
                        }
                    }
                    schemaMappingClasses.Add(validMappingClass);
                }
            }

            return schemaMapping;
        }

        /// <summary>
        /// Returns the reader over the features recorded in the target's checkout log. It uses a
        /// SyncService that has only a target provider, so no mapping rules are needed. It also
        /// sets _currentTarget.
        /// </summary>
        internal ISyncFeatureReader GetExtractedFeatures(IAddDataSource source, IAddDataTarget target)
        {
            if (target == null)
            {
                return null;
            }

            try
            {
                _currentTarget = target;
                using (SyncService syncService = new SyncService())
                {
                    syncService.TargetProvider = target.CreateSyncTargetProvider();
                    // check against checkout log of target.
                    return syncService.CheckedOutFeatures;
                }
            }

            finally
            {
                _currentSource = null;
            }
        }

        /// <summary>
        /// Same pattern as GetExtractedFeatures, but it builds the service through
        /// CreateSyncService. This call therefore throws when the source or target is null or when
        /// either mapping is empty.
        /// </summary>
        internal ISyncFeatureReader GetModifiedFeatures(IAddDataSource source, IAddDataTarget target)
        {
            if (target == null)
            {
                return null;
            }

            try
            {
                _currentTarget = target;
                using (SyncService syncService = CreateSyncService(source, target))
                {
                    return syncService.ModifiedFeatures;
                }
            }
            finally
            {
                _currentSource = null;
            }
        }

        /// <summary>
        /// Runs one exchange pass. It validates the mappings, holds back classes that map to a
        /// target already used, and records statistics entries. Then it runs a plain copy, an
        /// extract through SyncService, or a merge-back, and finally calls itself again for the
        /// held-back classes.
        /// </summary>
        void Copy(
            IAddDataSource source, 
            IAddDataTarget target,
            DataExchangeService dxService,
            MappingSchema mappingSchema, 
            MappingSchema reverseMappingSchema,
            DataExchangeCopyType copyType)
        {
            // For the first pass this holds the service's original options. In a recursive pass it
            // holds the options that the previous pass set from GetExchangeOptions.
            int options = dxService.Options;
            _classMappingInfo = new Dictionary<string, MappingClass>();
            List<MappingClass> toRemoveClasses = new List<MappingClass>();
            List<string> targetClassNames = new List<string>();
            List<String> targetClassNamesRev = new List<string>();

            if (mappingSchema == null)
            {
                throw new AddDataException(Resources.UndefinedInputMappingRules);
            }

            if (copyType == DataExchangeCopyType.MergeBack)
            {
                if (reverseMappingSchema == null || reverseMappingSchema.MappingClasses.Count == 0)
                {
                    throw new AddDataException(Resources.UndefinedInputMappingRules);
                }
            }

            foreach (MappingClass mappingClass in mappingSchema.MappingClasses)
            {
                // Example: classes A→T, B→T and C→U leave targetClassNames holding T and U, and B
                // is held back. If options include bit 32 and the source does not allow
                // many-to-one mapping, the pass throws instead.
                if (targetClassNames.Contains(mappingClass.TargetClassName))
                {
                    // The option value 32 (HandleDuplicateSourceMergeOption) asks for duplicate
                    // sources to be merged. That is only allowed when the source permits
                    // many-to-one mapping; otherwise the duplicate class is deferred to a later pass.
                    int dxMergeOption = options & HandleDuplicateSourceMergeOption;
                    if (dxMergeOption == HandleDuplicateSourceMergeOption &&
                        !source.IsManyTo1FeatureMappingAllowed)
                    {
                        throw new AddDataException(Resources.UnableToMergeDuplicatedTargets);
                    }
                    else
                    {
                        toRemoveClasses.Add(mappingClass);
                    }
                }
                else
                {
                    targetClassNames.Add(mappingClass.TargetClassName);
                }
            }

            // Removal happens after the loop because the collection cannot be changed while it is
            // being enumerated.
            foreach (MappingClass mappingclass in toRemoveClasses)
            {
                mappingSchema.MappingClasses.Remove(mappingclass);
            }

            // The first class for each target is always kept, so this is reached only when the
            // schema had no classes to begin with.
            if (mappingSchema.MappingClasses.Count == 0)
            {
                throw new AddDataException(Resources.UndefinedInputMappingRules);
            }

            //for reverse mapping
            if (!source.Is1ToManyFeatureMappingAllowed && 
                reverseMappingSchema != null && 
                copyType == DataExchangeCopyType.MergeBack)
            {
                // When the source does not allow one-to-many mapping, two reverse classes that
                // write to the same target make merge-back fail outright. Here duplicates are not
                // deferred as they are in the forward direction.
                foreach (MappingClass mappingClass in reverseMappingSchema.MappingClasses)
                {
                    if (targetClassNamesRev.Contains(mappingClass.TargetClassName))
                    {
                        throw new AddDataException(Resources.UnableToMergeDuplicatedTargets);
                    }
                    else
                    {
                        targetClassNamesRev.Add(mappingClass.TargetClassName);
                    }
                }
            }

            // In a merge-back, the statistics and mapping lookups are built from the reverse
            // schema, because that is the direction features are written in.
            MappingSchema toCheckSchema = (copyType == DataExchangeCopyType.MergeBack) ? reverseMappingSchema : mappingSchema;
            foreach (MappingClass mappingClass in toCheckSchema.MappingClasses)
            {
                // If a target appears more than once, the first mapping class seen is the one the
                // insert handlers will use.
                if (!_classMappingInfo.ContainsKey(mappingClass.TargetClassName))
                {
                    _classMappingInfo.Add(mappingClass.TargetClassName, mappingClass);
                }
                var key = ClassImportInformation.GetClassMappingDescription(mappingClass.SourceClassName, mappingClass.TargetClassName);
                if (!_classImportInfo.ContainsKey(key))
                {
                    ClassImportInformation info = new ClassImportInformation(mappingClass.SourceClassName);
                    info.TargetFeatureClassName = mappingClass.TargetClassName;
                    _classImportInfo.Add(key, info);
                }
            }

            // now start the extract
            MappingSchemaCollection schemas = dxService.MappingSchemas;
            // The service's schema list is cleared first, so each pass, recursive ones included,
            // runs only its own schema.
            schemas.Clear();
            schemas.Add(mappingSchema);

            // This path is taken for a plain copy, or for an extract when the source cannot merge
            // back. Features are exchanged without the sync service, so no checkout record is
            // kept.
            if (copyType == DataExchangeCopyType.Copy ||
                (copyType == DataExchangeCopyType.Extract &&
                 !_currentSource.SupportsMergeBack))
            {
                dxService.Options = target.GetExchangeOptions(source);
                dxService.Prepare();
                dxService.Execute(FeatureMetaDataUpdateType);
            }
            else if (copyType == DataExchangeCopyType.Extract)
            {
                // Extraction goes through SyncService.Extract with the prepared exchange service,
                // so the target can later report these features as checked out.
                dxService.Options = target.GetExchangeOptions(source);
                dxService.Prepare();
                SyncService syncService = new SyncService();
                syncService.SourceProvider = source.CreateSyncSourceProvider();
                syncService.TargetProvider = target.CreateSyncTargetProvider();
                syncService.Extract(dxService, FeatureMetaDataUpdateType);
                syncService.Dispose();
            }
            else
            {
                // Merge-back path. It builds forward and reverse configurations that share the log
                // file, checks for unresolved conflicts, synchronizes, and then checks the result
                // for errors.
                SyncService syncService = new SyncService();
                MappingConfiguration extractConfig = new MappingConfiguration();
                extractConfig.LogFile = _logFileName;
                extractConfig.Options = target.GetExchangeOptions(source);
                extractConfig.MappingSchemas.Add(mappingSchema);
                syncService.ExchangeConfiguration = extractConfig;

                MappingConfiguration mergeBackConfig = new MappingConfiguration();
                mergeBackConfig.LogFile = _logFileName;
                mergeBackConfig.Options = target.GetMergeOptions(source);
                mergeBackConfig.MappingSchemas.Add(reverseMappingSchema);
                syncService.ReverseExchangeConfiguration = mergeBackConfig;
                syncService.SourceProvider = source.CreateSyncSourceProvider();
                syncService.TargetProvider = target.CreateSyncTargetProvider();

                bool hasConflicted = false;

                ISyncFeatureReader featureReader = syncService.ModifiedFeatures;
                // One unresolved conflict is enough to stop the scan and skip the merge entirely.
                while (featureReader.ReadNext())
                {
                    if (featureReader.IsConflicted && featureReader.MergeState == MergeStateType.NotResolved)
                    {
                        hasConflicted = true;
                        break;
                    }
                }

                if (hasConflicted)
                {
                    syncService.Dispose();
                    // This returns without writing anything and without an error. Any held-back
                    // classes are not processed either.
                    return;
                }

                bool hasError = false;

                try
                {
                    // Install event handlers
                    syncService.FeatureToBeInsertedEvent += OnFeatureToBeInsertedBack;
                    // The handlers are attached only for the synchronize call and detached in
                    // finally, even if it throws, so later passes do not raise
                    // FeatureToBeSynchronized twice.
                    syncService.FeatureToBeUpdatedEvent += OnFeatureToBeUpdatedBack;

                    // convert the SyncAction value to int
                    Dictionary<long, int> expectedGeomSyncOperations = new Dictionary<long, int>();
                    // Maps each action to the integer the sync service expects: Insert gives 0,
                    // Update 1 and Remove 2. Any other value stays -1 and that entry is left out.
                    // A null property produces an empty dictionary rather than null.
                    if (ExpectedGeometrySyncOperations != null)
                    {
                        foreach (var kvp in ExpectedGeometrySyncOperations)
                        {
                            int operation = -1;
                            switch (kvp.Value)
                            {
                                case SyncAction.Insert:
                                    operation = 0;
                                    break;
                                case SyncAction.Update:
                                    operation = 1;
                                    break;
                                case SyncAction.Remove:
                                    operation = 2;
                                    break;
                            }
                            if (operation != -1)
                            {
                                expectedGeomSyncOperations.Add(kvp.Key, operation);
                            }
                        }
                    }
                    
                    // The other expected-operation properties are passed exactly as the caller set
                    // them, together with the utility feature class names from both the source and
                    // the target.
                    syncService.SynchronizeWithExpectedOperations(
                        this.ExpectedRelationSyncOperationByClass,
                        expectedGeomSyncOperations,
                        this.SourceGeometryFidToSourceFeatureClassId,
                        this.SourceGeometryFidToAttributeFid,
                        this.AudFidAttrToSourceGeomFidToRemove,
                        source.UtilityAttributeFeatureClassNames,
                        source.UtilityGeometryFeatureClassNames,
                        target.UtilityAttributeFeatureClassNames,
                        target.UtilityGeometryFeatureClassNames);

                }
                finally
                {
                    // Remove event handlers
                    syncService.FeatureToBeInsertedEvent -= OnFeatureToBeInsertedBack;
                    syncService.FeatureToBeUpdatedEvent -= OnFeatureToBeUpdatedBack;
                }

                // A second pass over the modified features looks for a feature with an error
                // state. One error pushes a single message onto the error stack and ends this pass
                // without processing held-back classes.
                featureReader = syncService.ModifiedFeatures;
                while (featureReader.ReadNext())
                {
                    System.Exception exception = featureReader.ErrorState;
                    if (exception != null)
                    {
                        ManagedInternal.ErrorStackWrapper.ErrorStack.Push(Resources.MergeFeatureError);
                        hasError = true;
                        break;
                    }
                }
                syncService.Dispose();

                if (hasError)
                {
                    return;
                }
            }

            // copy the class that contains multiple export
            if (toRemoveClasses.Count > 0 && copyType != DataExchangeCopyType.MergeBack)
            {
                // This runs only for copy and extract. A nested pass copies the held-back classes
                // into a new schema with the same schema names and the same spatial filter. A
                // third class for the same target is held back again, so classes A, B and C all
                // mapping to T take three passes.
                SpatialOperations spatialOperator;
                string spatialFilter = mappingSchema.GetSpatialFilter(out spatialOperator);

                MappingSchema mappingSchemaTemp = new MappingSchema();
                MappingClassCollection mappingClasses = mappingSchemaTemp.MappingClasses;
                mappingSchemaTemp.SourceSchemaName = mappingSchema.SourceSchemaName;
                mappingSchemaTemp.TargetSchemaName = mappingSchema.TargetSchemaName;

                foreach (MappingClass mappingClass in toRemoveClasses)
                {
                    mappingClasses.Add(mappingClass);
                }
                // The filter read from the outer schema is applied as-is, even when it is empty.
                mappingSchemaTemp.SetSpatialFilter(spatialOperator, spatialFilter);

                Copy(source, target, dxService, mappingSchemaTemp, reverseMappingSchema, copyType);
            }
        }

        /// <summary>
        /// Reports a merge-back insert to this class's subscribers. Nothing happens when there are
        /// none.
        /// </summary>
        private void OnFeatureToBeInsertedBack(IFeatureToBeEventArgs args)
        {
            if (FeatureToBeSynchronized != null)
            {
                FeatureToBeSynchronizedEventArgs eventArgs = new FeatureToBeSynchronizedEventArgs(args, SynchronizationType.Insert);
                FeatureToBeSynchronized(eventArgs);
            }
        }

        /// <summary>
        /// Same as OnFeatureToBeInsertedBack, but tagged as an update.
        /// </summary>
        private void OnFeatureToBeUpdatedBack(IFeatureToBeEventArgs args)
        {
            if (FeatureToBeSynchronized != null)
            {
                FeatureToBeSynchronizedEventArgs eventArgs = new FeatureToBeSynchronizedEventArgs(args, SynchronizationType.Update);
                FeatureToBeSynchronized(eventArgs);
            }
        }

        /// <summary>
        /// Along with the four properties below, this is read only by the merge-back branch of the
        /// private Copy, which passes it to SynchronizeWithExpectedOperations.
        /// </summary>
        internal ExpectedSyncOperations ExpectedRelationSyncOperationByClass { get; set; }

        /// <summary>
        /// Keyed by a long identifier. Only Insert, Update and Remove values take part; other
        /// actions are dropped during conversion.
        /// </summary>
        internal Dictionary<long, SyncAction> ExpectedGeometrySyncOperations { get; set; }

        internal Dictionary<long, long> SourceGeometryFidToSourceFeatureClassId { get; set; }

        internal Dictionary<long, long> SourceGeometryFidToAttributeFid { get; set; }

        internal Dictionary<long, List<long>> AudFidAttrToSourceGeomFidToRemove { get; set; }
        
        /// <summary>
        /// Entry point for a whole exchange. It returns silently when the source, the target or the
        /// source mapping is missing. It creates and disposes the DataExchangeService and wires up
        /// its events, connections and state before handing off to the private Copy.
        /// </summary>
        internal void Copy(
            IAddDataSource source, 
            IAddDataTarget target,
            DataExchangeCopyType copyType)
        {
            if (source == null || target == null || source.SchemaMapping == null)
            {
                return;
            }

            using (DataExchangeService dxService = new DataExchangeService())
            {
                // An extract mapping is always built. A null result, for example when the source
                // has no usable mapping, ends the call quietly.
                MappingSchema mappingSchema = GetValidSchemaMapping(source, target, true);
                if (mappingSchema == null)
                {
                    return;
                }

                MappingSchema reverseMappingSchema = null;
                if (copyType == DataExchangeCopyType.MergeBack)
                {
                    // This throws NotImplementedException when the source cannot merge back, and
                    // that happens before any connection is opened.
                    reverseMappingSchema = GetValidSchemaMapping(source, target, false);
                }

                IEnumerable<String> sourceUtilityAttributeFcNames = source.UtilityAttributeFeatureClassNames;
                IEnumerable<String> sourceUtilityGeometryFcNames = source.UtilityGeometryFeatureClassNames;
                IEnumerable<String> targetUtilityAttributeFcNames = target.UtilityAttributeFeatureClassNames;
                IEnumerable<String> targetUtilityGeometryFcNames = target.UtilityGeometryFeatureClassNames;

                // Utility feature class names from both sides are given to the exchange service
                // before any pass runs.
                dxService.SetUtilityFeatureClassNames(
                    sourceUtilityAttributeFcNames, sourceUtilityGeometryFcNames,
                    targetUtilityAttributeFcNames, targetUtilityGeometryFcNames);

                try
                {
                    // Both must be set before the passes run. The private Copy reads
                    // _currentSource, and the insert handlers forward to _currentTarget.
                    _currentSource = source;
                    _currentTarget = target;
                    dxService.FeatureToBeInsertedEvent += dxService_FeatureToBeInsertedEvent;
                    dxService.FeatureInsertedEvent += dxService_FeatureInsertedEvent;

                    // The progress handler is attached only when Progress already has subscribers,
                    // because dxService_ProgressEvent invokes Progress without a null check.
                    if (Progress != null)
                    {
                        dxService.ProgressEvent += dxService_ProgressEvent;
                    }

                    dxService.LogFile = _logFileName;
                    dxService.SourceConnection = source.CreateOpenSourceConnection();
                    dxService.TargetConnection = target.Connection;

                    // set the overrided coordinate system information
                    if (source.CoordinateSystemList != null && source.CoordinateSystemList.HasCoordinateSystemOverridden)
                    {
                        // When the user has overridden coordinate systems, the service reads
                        // spatial contexts from the overridden list instead of from the source
                        // connection.
                        dxService.SourceSpatialContexts = new OverriddenSpatialContextReader(source.CoordinateSystemList);
                    }

                    Copy(source, target, dxService, mappingSchema, reverseMappingSchema, copyType);
                }
                finally
                {
                    // Only the source reference is cleared. _currentTarget keeps pointing at the
                    // last target after the call.
                    _currentSource = null;
                    // Remove event handlers
                    dxService.FeatureToBeInsertedEvent -= dxService_FeatureToBeInsertedEvent;
                    dxService.FeatureInsertedEvent -= dxService_FeatureInsertedEvent;

                    if (Progress != null)
                    {
                        dxService.ProgressEvent -= dxService_ProgressEvent;
                    }
                }
            }
        }

        private PropertyDefinition CopyPropertyDefinition(PropertyDefinition propDef)
        {
            PropertyDefinition retDef = null;

            switch (propDef.PropertyType)
            {
                case PropertyType.PropertyType_DataProperty:
                    DataPropertyDefinition dataPropDef = (DataPropertyDefinition)propDef;
                    DataPropertyDefinition tempPropDef = new DataPropertyDefinition(propDef.Name, propDef.Description);

                    tempPropDef.DataType = dataPropDef.DataType;
                    tempPropDef.DefaultValue = dataPropDef.DefaultValue;
                    tempPropDef.Length = dataPropDef.Length;
                    tempPropDef.Precision = dataPropDef.Precision;
                    tempPropDef.Scale = dataPropDef.Scale;

                    tempPropDef.IsSystem = false;
                    tempPropDef.IsAutoGenerated = false;

                    // Nullable is forced to true whatever the original allowed, so the new
                    // property accepts missing values.
                    tempPropDef.Nullable = true;

                    retDef = tempPropDef;
                    break;

                case PropertyType.PropertyType_GeometricProperty:
                    GeometricPropertyDefinition geomPropDef = (GeometricPropertyDefinition)propDef;
                    GeometricPropertyDefinition tempGeomPropDef = new GeometricPropertyDefinition(propDef.Name, propDef.Description);

                    tempGeomPropDef.GeometryTypes = geomPropDef.GeometryTypes;
                    tempGeomPropDef.SpecificGeometryTypes = geomPropDef.SpecificGeometryTypes;
                    tempGeomPropDef.HasElevation = geomPropDef.HasElevation;
                    tempGeomPropDef.HasMeasure = geomPropDef.HasMeasure;

                    tempGeomPropDef.IsSystem = false;
                    tempGeomPropDef.ReadOnly = false;

                    retDef = tempGeomPropDef;

                    break;

                default:
                    throw new NotImplementedException("Property type not implemented");
            }

            return retDef;
        }

        /// <summary>
        /// Called before each feature is inserted. It skips cancelled features, finds the mapping
        /// class for the feature's class, and increments InsertingFeatureCount. It then lets the
        /// target handle the feature, and disposes the feature and its class definition afterwards.
        /// </summary>
        void dxService_FeatureToBeInsertedEvent(IFeatureToBeEventArgs args)
        {
            OSGeo.FDO.Common.Exception feedbackException = null;

            if (args.GetCancelled(feedbackException))
            {
                return;
            }

            using (Feature sourceFeature = args.Feature)
            using (ClassDefinition sourceFeatureClass = sourceFeature.ClassDefinition)
            {
                string className = sourceFeatureClass.Name;
                MappingClass mappingClass = null;
                if (_classMappingInfo.ContainsKey(className))
                {
                    mappingClass = _classMappingInfo[className];
                }
                else
                {
                    // An unmapped class falls back to a mapping onto itself. For example "Valve"
                    // gives the key "Valve_to_Valve", which is counted only if such an entry was
                    // registered.
                    mappingClass = new MappingClass();
                    mappingClass.SourceClassName = className;
                    mappingClass.TargetClassName = className;
                }

                var sig = ClassImportInformation.GetClassMappingDescription(mappingClass.SourceClassName, mappingClass.TargetClassName);
                if (_classImportInfo.ContainsKey(sig))
                {
                    ++_classImportInfo[sig].InsertingFeatureCount;
                }

                _currentTarget.FeatureToBeInserted(args, mappingClass);
            }
        }

        void dxService_FeatureInsertedEvent(IFeatureEventArgs args)
        {
            // Called after a feature has been inserted. It resolves the mapping class the same way
            // as the before-insert handler and then notifies the target.
            using (Feature sourceFeature = args.Feature)
            using (ClassDefinition sourceFeatureClass = sourceFeature.ClassDefinition)
            {
                string className = sourceFeatureClass.Name;
                MappingClass mappingClass = null;
                if (_classMappingInfo.ContainsKey(className))
                {
                    mappingClass = _classMappingInfo[className];
                }
                else
                {
                    mappingClass = new MappingClass();
                    mappingClass.SourceClassName = className;
                    mappingClass.TargetClassName = className;
                }

                // InsertedFeatureCount is updated only when the target has a connection. The
                // target is notified in either case.
                if (_currentTarget.Connection != null)
                {
                    // need update the statistics information
                    var sig = ClassImportInformation.GetClassMappingDescription(
                        mappingClass.SourceClassName, mappingClass.TargetClassName);
                    if (_classImportInfo.ContainsKey(sig))
                    {
                        ++_classImportInfo[sig].InsertedFeatureCount;
                    }
                }

                _currentTarget.FeatureInserted(args, mappingClass);
            }
        }

        void dxService_ProgressEvent(IProgressArgs args)
        {
            // Forwards progress unchanged. This handler is attached only when Progress had
            // subscribers at setup time.
            Progress(args);
        }


    }
}
