/*
 * Runs a data exchange that copies features from a list of sources into one target. The Exchange,
 * Extract and Synchronize entry points all route into a private Exchange with a copy type. That
 * method fires stage events, prepares the target, then copies each schema-mapped source in list
 * order through a fresh DataExchangeUtil, logging per-class insert counts, and stops at the first
 * failed source. Synchronize keeps its expectation maps in fields only for the length of the call,
 * and Copy hands them to the DataExchangeUtil only for MergeBack. Target and sources get a Manager
 * back-reference during a run, and it is cleared again when the run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Gis.Map.Platform.SyncService;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.Tools.Extensions;

namespace Autodesk.Map.IM.Exchange.AddData
{
    public class AddDataManager
    {
        #region Stage Event Argument class
        /// <summary>
        /// Carries the stage being entered and the source it concerns; Source is null for the
        /// whole-run stages BeforeImport, ImportData, Cancelled and AfterImport, and set for
        /// StartSource and BeforeExchangeSource.
        /// </summary>
        public class StageEventArgs : EventArgs
        {
            #region Private members
            private IAddDataSource _source;
            private Stage _stage;
            #endregion
            #region Constructors
            internal StageEventArgs(Stage stage, IAddDataSource source)
            {
                _stage = stage;
                _source = source;
            }
            #endregion

            #region Public properties

            /// <summary>
            /// Firing order in Exchange is BeforeImport, ImportData, then StartSource and
            /// BeforeExchangeSource for each copied source, then Cancelled or AfterImport;
            /// BeforeExchangeSource fires after the source's copy has ended, just before the
            /// target's PostExchangeSource.
            /// </summary>
            public enum Stage
            {
                BeforeImport,
                ImportData,
                StartSource,
                AfterImport,
                Cancelled,
                BeforeExchangeSource
            }

            public IAddDataSource Source
            {
                get { return _source; }
            }

            public Stage CurrentStage
            {
                get { return _stage; }
            }

            #endregion
        }
        #endregion

        #region member field
        private List<IAddDataSource> _dataSources;
        private IAddDataTarget _dataTarget;
        /// <summary>
        /// Exchange replaces this with a new HashSet at the start of every run, so it holds only
        /// the target class names from the latest run, each name once.
        /// </summary>
        private ICollection<string> _featureClassesWithImportedFeatures;
        /// <summary>
        /// Volatile so that a CancelExchange write is seen by the exchange loop reading it on
        /// another thread.
        /// </summary>
        private volatile bool _isCancelled;

        /// <summary>
        /// These five maps are non-null only while a Synchronize call is running; its finally block
        /// nulls them again.
        /// </summary>
        private ExpectedSyncOperations relationFeatureSyncExpectationByClass;
        private Dictionary<long, SyncAction> geometryFeatureSyncExpecations;
        private Dictionary<long, long> srcGeomFidToSourceFeatureClassId;
        private Dictionary<long, long> srcGeomFidToAttrFid;
        private Dictionary<long, List<long>> audFidAttrToSrcGeomFidToRemove;
        #endregion

        #region constructor
        public AddDataManager()
        {
            _dataSources = new List<IAddDataSource>();
            _featureClassesWithImportedFeatures = new HashSet<string>();
            Logger = new DefaultDataExchangeLogger();
            _isCancelled = false;
        }

        /// <summary>
        /// Runs when the object is garbage collected, so the target's Cleanup happens at an
        /// unpredictable time on the finalizer thread.
        /// </summary>
        ~AddDataManager()
        {
            if (_dataTarget != null)
            {
                _dataTarget.Cleanup();
            }
        }
        #endregion

        #region public properties
        public IAddDataTarget DataTarget
        {
            get { return _dataTarget; }
            set { _dataTarget = value; }
        }

        public List<IAddDataSource> DataSources
        {
            get { return _dataSources; }
        }

        /// <summary>
        /// Replaced by a new instance for each source in Copy and created lazily by
        /// ExtractedFeatures and ModifiedFeatures; Exchange reads its statistics after each
        /// source's copy.
        /// </summary>
        public DataExchangeUtil DataExchangeUtil { get; private set; }

        public IDataExchangeLogger Logger { get; set; }

        /// <summary>
        /// Either this or ReinitializeTopology makes a successful run end with
        /// DataTarget.ValidateExchange.
        /// </summary>
        public bool ValidateExchange { get; set; }

        public bool ReinitializeTopology { get; set; }

        public bool KeepSchematicGeometry { get; set; }

        /// <summary>
        /// Turn On/Off closed set option for FDO feature source.
        /// </summary>
        public bool ClosedSetForFdoFeatureSource { get; set; }

        /// <summary>
        /// Filled only from sources that finished successfully, and only with target classes that
        /// had at least one feature offered for insert.
        /// </summary>
        public ICollection<string> FeatureClassesWithInsertedFeatures
        {
            get { return _featureClassesWithImportedFeatures; }
        }

        /// <summary>
        /// Reset to false at the start of every run, so it reports only whether the latest run was
        /// cancelled.
        /// </summary>
        public bool IsCancelled
        {
            get { return _isCancelled; }
        }

        #endregion

        #region public events

        public delegate void ProgressCallback(IProgressArgs args);

        public delegate void PostExchangeProgressCallback(PostExchangeProgressArgs args);
        public event PostExchangeProgressCallback PostExchangeProgress;

        public event AddDataManager.ProgressCallback Progress;

        public delegate void StageStartCallback(StageEventArgs args);

        /// <summary>
        /// method AddDataManager.StageStart
        /// event which meases the progress for import wizard
        /// </summary>
        public event StageStartCallback StageStart;

        /// <summary>
        /// Relayed from the DataExchangeUtil used by Copy, so it is raised only while a source is
        /// being copied.
        /// </summary>
        public event Action<FeatureToBeSynchronizedEventArgs> FeatureToBeSynchronized;

        #endregion

        #region public methods
        public bool Exchange()
        {
            return Exchange(DataExchangeCopyType.Copy);
        }

        public bool Extract()
        {
            return Exchange(DataExchangeCopyType.Extract);
        }

        /// <summary>
        /// Runs a MergeBack with no expectation maps, so Copy gives the DataExchangeUtil null for
        /// each of them.
        /// </summary>
        public bool Synchronize()
        {
            return Synchronize(null, null, null, null, null);
        }

        /// <summary>
        /// The maps are stored in fields because the private Exchange and Copy take only a copy
        /// type; the finally clears them even when Exchange throws, so a later Exchange or Extract
        /// never sees them. After a successful run every source's connection is flushed, including
        /// sources that were skipped for lacking a schema mapping or merge-back support.
        /// </summary>
        public bool Synchronize(ExpectedSyncOperations relationFeatureSyncExpectationByClass, Dictionary<long, SyncAction> geometryAttributeFeatureSyncExpecations, Dictionary<long, long> srcGeomFidToSourceFeatureClassId, Dictionary<long, long> srcGeomFidToAttrFid, Dictionary<long, List<long>> audFidAttrToSrcGeomFidToRemove)
        {
            bool result = false;
            try
            {
                this.relationFeatureSyncExpectationByClass = relationFeatureSyncExpectationByClass;
                geometryFeatureSyncExpecations = geometryAttributeFeatureSyncExpecations;
                this.srcGeomFidToSourceFeatureClassId = srcGeomFidToSourceFeatureClassId;
                this.srcGeomFidToAttrFid = srcGeomFidToAttrFid;
                this.audFidAttrToSrcGeomFidToRemove = audFidAttrToSrcGeomFidToRemove;
                result = Exchange(DataExchangeCopyType.MergeBack);
                if (result)
                {
                    foreach (IAddDataSource source in DataSources)
                    {
                        source.ConnectionInfo.Connection.Flush();
                    }
                }
            }
            finally
            {
                this.relationFeatureSyncExpectationByClass = null;
                geometryFeatureSyncExpecations = null;
                this.srcGeomFidToSourceFeatureClassId = null;
                this.srcGeomFidToAttrFid = null;
                this.audFidAttrToSrcGeomFidToRemove = null;
            }
            return result;
        }

        /// <summary>
        /// Returns null when no target is set; otherwise the first TopobaseSource in the list is
        /// used, and null is passed on as the source when there is none.
        /// </summary>
        public ISyncFeatureReader ExtractedFeatures
        {
            get
            {
                if (DataExchangeUtil == null)
                    DataExchangeUtil = new DataExchangeUtil();

                IAddDataTarget dataTarget = DataTarget;
                if (dataTarget == null) return null;

                dataTarget.Manager = this; //Hack.

                IAddDataSource dataSource = null;
                foreach (IAddDataSource source in DataSources)
                {
                    if (source is TopobaseSource)
                    {
                        dataSource = source;
                        dataSource.Manager = this; //Hack.
                        break;
                    }
                }

                return DataExchangeUtil.GetExtractedFeatures(dataSource, dataTarget);
            }
        }

        /// <summary>
        /// Same as ExtractedFeatures, except that the source chosen is the first one whose
        /// SupportsMergeBack is true.
        /// </summary>
        public ISyncFeatureReader ModifiedFeatures
        {
            get
            {
                if (DataExchangeUtil == null)
                    DataExchangeUtil = new DataExchangeUtil();

                IAddDataTarget dataTarget = DataTarget;
                if (dataTarget == null) return null;

                dataTarget.Manager = this; //Hack.

                IAddDataSource dataSource = null;
                foreach (IAddDataSource source in DataSources)
                {
                    if (source.SupportsMergeBack)
                    {
                        dataSource = source;
                        dataSource.Manager = this; //Hack.
                        break;
                    }
                }

                return DataExchangeUtil.GetModifiedFeatures(dataSource, dataTarget);
            }
        }

        /// <summary>
        /// Raise the post exchange process event
        /// </summary>
        /// <param name="progress"></param>
        public void FirePostExchangeUpdate(PostExchangeProgressArgs progress)
        {
            // A null argument is dropped before any handler sees it.
            if (progress == null) return;
            if (PostExchangeProgress != null)
                PostExchangeProgress(progress);
        }

        /// <summary>
        /// The master exchange. Calls the meat
        /// </summary>
        /// <param name="copyType">Type of the copy.</param>
        /// <returns></returns>
        private bool Exchange(DataExchangeCopyType copyType)
        {
            // Starts true and only ever turns false; a thrown copy, a cancellation or an error
            // outside the loop sets it.
            bool result = true;
            _isCancelled = false;
            _featureClassesWithImportedFeatures = new HashSet<string>();
            try
            {
                // These early returns still pass through the outer finally, which clears Manager
                // on the target and on every source.
                if (DataTarget == null) return false;
                if (DataSources.Count == 0) return false;

                DataTarget.Manager = this; //Hack.

                //clear the logger.
                Logger.Cleanup();

                try
                {
                    // Stage handlers run inside this try, so an exception from a handler is logged
                    // as an error and fails the run.
                    fireStageStart(StageEventArgs.Stage.BeforeImport, null);

                    //Setup the target data store
                    DataTarget.PreExchange();

                    fireStageStart(StageEventArgs.Stage.ImportData, null);

                    foreach (IAddDataSource source in DataSources)
                    {
                        // Cancellation is checked here between sources and again after each copy;
                        // returning from this point still runs both finally blocks, which fire
                        // Cancelled and clear the back-references.
                        if (_isCancelled) return false;

                        FdoFeatureSource fdoFeatureSource = source as FdoFeatureSource;
                        if (fdoFeatureSource != null)
                            fdoFeatureSource.TurnOnClosedSet(ClosedSetForFdoFeatureSource);

                        source.Manager = this;
                        // A source without mapping classes is skipped without failing the run.
                        if (IsSchemaMappingSet(source) == false) continue;

                        // A source that cannot merge back is skipped with a log message in
                        // MergeBack mode and is otherwise always copied as plain Copy, so an
                        // Extract of such a source becomes an ordinary copy.
                        DataExchangeCopyType currentCopyType = copyType;
                        if (source.SupportsMergeBack == false)
                        {
                            if (currentCopyType == DataExchangeCopyType.MergeBack)
                            {
                                Logger.LogInformation("\n");
                                Logger.LogInformation(string.Format(Resources.SkippedMergeBack, source.Description));
                                Logger.LogInformation("\n");
                                continue;
                            }
                            currentCopyType = DataExchangeCopyType.Copy;
                        }

                        fireStageStart(StageEventArgs.Stage.StartSource, source);

                        Logger.LogInformation("\n");
                        Logger.LogInformation(string.Format(Resources.StartImportingFeature, source.Description));
                        Logger.LogInformation(string.Format(Resources.SourceCoordinateSystem,
                            source.CoordinateSystemDescription ?? string.Empty));

                        Logger.LogInformation(string.Format(Resources.TargetCoordinateSystem,
                            DataTarget.CoordinateSystemCode ?? string.Empty));
                        Logger.LogInformation("\n");

                        // Each source is bracketed by PreExchangeSource here and
                        // PostExchangeSource in the finally below, which receives the run's result
                        // so far.
                        DataTarget.PreExchangeSource(source);
                        try
                        {
                            Copy(source, currentCopyType);
                        }
                        catch (System.Exception e)
                        {
                            result = false;
                            Logger.LogError(string.Format(
                                Resources.DataSourceError, e.Message, source.Description));
                        }
                        finally
                        {
                            // A cancel raised during the copy counts as a failed source.
                            if (_isCancelled) result = false;

                            fireStageStart(StageEventArgs.Stage.BeforeExchangeSource, source);
                            DataTarget.PostExchangeSource(result);

                            // Statistics are reported only for a successful source, but they are
                            // cleared either way so one source's counts never appear in the next
                            // source's report.
                            if (result)
                            {
                                //print out the count that were inserted.
                                foreach (DataExchangeUtil.ClassImportInformation info in
                                        DataExchangeUtil.Statisticformation.Values)
                                {
                                    // A class with InsertingFeatureCount 5 and
                                    // InsertedFeatureCount 0 is recorded but not logged; with 1
                                    // inserted it gets the singular message, and with 3 the plural
                                    // one.
                                    if (info.InsertingFeatureCount == 0) continue;

                                    FeatureClassesWithInsertedFeatures.Put(info.TargetFeatureClassName);

                                    if (info.InsertedFeatureCount > 0)
                                    {
                                        if (info.InsertedFeatureCount > 1)
                                        {
                                            Logger.LogInformation(
                                                string.Format(Resources.MultipleFeaturesAreInserted,
                                                    info.InsertedFeatureCount,
                                                    info.InsertingFeatureCount,
                                                    info.SourceFeatureClassName,
                                                    info.TargetFeatureClassName));
                                        }
                                        else
                                        {
                                            Logger.LogInformation(
                                                string.Format(Resources.SingleFeatureIsInserted,
                                                    info.InsertedFeatureCount,
                                                    info.InsertingFeatureCount,
                                                    info.SourceFeatureClassName,
                                                    info.TargetFeatureClassName));
                                        }
                                    }
                                }

                            }
                            DataExchangeUtil.Statisticformation.Clear();

                            Logger.LogInformation(string.Format(
                                Resources.ImportingFeatureEnded, source.Description));
                            Logger.LogInformation("\n");
                        }
                        // Stops at the first failed or cancelled source; later sources are not
                        // copied.
                        if (!result) break;
                    }

                }
                catch (System.Exception e)
                {
                    // Errors from stage handlers, PreExchange or PreExchangeSource end up here and
                    // fail the run.
                    Logger.LogError(e.Message);
                    result = false;
                }
                finally
                {
                    // PostExchange is always called with the final result, while validation runs
                    // only after a successful run.
                    if (_isCancelled)
                        fireStageStart(StageEventArgs.Stage.Cancelled, null);
                    else
                        fireStageStart(StageEventArgs.Stage.AfterImport, null);

                    DataTarget.PostExchange(result);
                    if (result && (ValidateExchange || ReinitializeTopology))
                        DataTarget.ValidateExchange();
                }
            }
            finally
            {
                // Clears the Manager back-references set for the run on both the target and every
                // source, whatever the outcome.
                if (DataTarget != null) DataTarget.Manager = null; //Cleanup Hack.
                foreach (IAddDataSource source in DataSources)
                {
                    source.Manager = null; //Cleanup Hack.
                }
            }

            return result;
        }

        /// <summary>
        /// The four run options are copied into the profile; sources that are null or have no
        /// SchemaMapping contribute no schema entry.
        /// </summary>
        public AddDataProfile GetProfile()
        {
            AddDataProfile profile = new AddDataProfile
            {
                Validate = ValidateExchange,
                ReinitializeTopology = ReinitializeTopology,
                KeepSchematicGeometry = KeepSchematicGeometry,
                ClosedSetForFdoFeatureSource = ClosedSetForFdoFeatureSource
            };

            foreach (IAddDataSource source in DataSources)
            {
                if (source == null || source.SchemaMapping == null) continue;
                AddDataProfileSchema profileSchemaItem = source.GetProfile();
                profile.Add(profileSchemaItem);
            }

            return profile;
        }

        /// <summary>
        /// Each profile entry is offered to the existing sources in list order, and the first
        /// source that accepts it claims it. Unclaimed entries go into newProfile, and when
        /// createSource is true they are turned into new sources appended to DataSources.
        /// </summary>
        public void LoadProfile(AddDataProfile profile, bool createSource = false,
            IDictionary<int, string> invalidSources = null, IDataSourceFactory dataSourceFactory = null)
        {
            ValidateExchange = profile.Validate;
            ReinitializeTopology = profile.ReinitializeTopology;
            KeepSchematicGeometry = profile.KeepSchematicGeometry;
            ClosedSetForFdoFeatureSource = profile.ClosedSetForFdoFeatureSource;

            AddDataProfile newProfile = new AddDataProfile();
            //key is newly added profile index; value is parent profile index.
            Dictionary<int, int> profileIndexDic = new Dictionary<int, int>();
            // profileIndexDic maps each newProfile index back to the original index. Example:
            // entries 0, 1, 2 where 1 is claimed give newProfile [0, 2] and map {0→0, 1→2}, so an
            // invalid source reported at new index 1 is reported to the caller under index 2.
            for (int profileIndex = 0; profileIndex < profile.Count; profileIndex++)
            {
                AddDataProfileSchema profileSchemaItem = profile[profileIndex];
                bool processResult = false;
                foreach (IAddDataSource source in DataSources)
                {
                    if (source != null)
                    {
                        processResult = source.LoadProfile(profileSchemaItem, true);
                        if (processResult == true)
                        {
                            break;
                        }
                    }
                }
                if (processResult == false)
                {
                    profileIndexDic.Add(newProfile.Count, profileIndex);
                    newProfile.Add(profileSchemaItem);
                }
            }
            if (createSource && newProfile.Count > 0)
            {
                //Add.
                List<IAddDataSource> sources = new List<IAddDataSource>();
                Dictionary<int, string> invalidSourceCollection = new Dictionary<int, string>();
                newProfile.LoadSources(sources, invalidSourceCollection, dataSourceFactory);
                if (sources.Count > 0)
                {
                    DataSources.AddRange(sources);
                }

                // Invalid sources are reported only when the caller supplied a dictionary; the
                // keys are translated back to positions in the profile that was passed in.
                if (invalidSources != null && invalidSourceCollection.Count > 0)
                {
                    foreach (var item in invalidSourceCollection)
                    {
                        invalidSources.Add(profileIndexDic[item.Key], item.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Aborts the exchange process.
        /// </summary>
        public void CancelExchange()
        {
            // Only sets a flag; the running exchange notices it after the current source's copy or
            // before the next source starts.
            _isCancelled = true;
        }

        public bool IsSchemaMappingSet(IAddDataSource source)
        {
            if (source == null) return false;
            // A mapping counts as set only when it exists and has at least one mapping class.
            if (source.SchemaMapping == null ||
                source.SchemaMapping.MappingClasses == null ||
                source.SchemaMapping.MappingClasses.Count == 0)
                return false;

            return true;
        }

        public int CountSchemaMappedSources()
        {
            // Counts the same sources that Exchange would try to copy, before the merge-back
            // check.
            if (DataSources.Count == 0) return 0;

            int numSources = 0;
            foreach (IAddDataSource source in DataSources)
            {
                if (IsSchemaMappingSet(source))
                    numSources++;
            }

            return numSources;
        }

        /// <summary>
        /// A new DataExchangeUtil is created for each source, so statistics and handlers never
        /// carry over between sources.
        /// </summary>
        private void Copy(IAddDataSource source, DataExchangeCopyType copyType)
        {
            if (source == null || DataTarget == null) return;

            DataExchangeUtil = new DataExchangeUtil();

            // The Synchronize maps are passed on only for MergeBack; for other copy types the util
            // keeps its own defaults.
            if (copyType == DataExchangeCopyType.MergeBack)
            {
                DataExchangeUtil.ExpectedRelationSyncOperationByClass = relationFeatureSyncExpectationByClass;
                DataExchangeUtil.ExpectedGeometrySyncOperations = geometryFeatureSyncExpecations;
                DataExchangeUtil.SourceGeometryFidToSourceFeatureClassId = srcGeomFidToSourceFeatureClassId;
                DataExchangeUtil.SourceGeometryFidToAttributeFid = srcGeomFidToAttrFid;
                DataExchangeUtil.AudFidAttrToSourceGeomFidToRemove = audFidAttrToSrcGeomFidToRemove;
            }

            // The progress relay is attached only if Progress had handlers when Copy started;
            // removing it below with a new delegate works because delegates with the same target
            // and method compare equal.
            if (Progress != null)
            {
                DataExchangeUtil.Progress +=
                    new DataExchangeUtil.ProgressCallback(dataExchangeUtil_DxProgress);
            }

            try
            {
                // Subscribed inside the try so the finally always unsubscribes, even when the copy
                // throws.
                DataExchangeUtil.FeatureToBeSynchronized += DataExchangeUtil_FeatureToBeSynchronized;
                DataExchangeUtil.Copy(source, DataTarget, copyType);
            }
            finally
            {
                if (Progress != null)
                {
                    DataExchangeUtil.Progress -=
                        new DataExchangeUtil.ProgressCallback(dataExchangeUtil_DxProgress);
                }
                DataExchangeUtil.FeatureToBeSynchronized -= DataExchangeUtil_FeatureToBeSynchronized;
            }
        }

        private void DataExchangeUtil_FeatureToBeSynchronized(FeatureToBeSynchronizedEventArgs args)
        {
            if (FeatureToBeSynchronized != null)
                FeatureToBeSynchronized(args);
        }

        /// <summary>
        /// Invokes Progress directly; this handler is attached only when Progress had handlers at
        /// the start of Copy.
        /// </summary>
        void dataExchangeUtil_DxProgress(IProgressArgs args)
        {
            Progress(args);
        }

        #endregion

        #region private methods
        /// <summary>
        /// Args are built even when nothing is subscribed to StageStart.
        /// </summary>
        private void fireStageStart(StageEventArgs.Stage stage, IAddDataSource source)
        {
            StageEventArgs args = new StageEventArgs(stage, source);
            if (StageStart != null)
                StageStart(args);
        }

        #endregion
    }
}
