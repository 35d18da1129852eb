/*
 * Groups the feature classes of a Topobase connection into named data models and exposes their FDO
 * schemas. Load first builds a set of classes to exclude: topology support classes, utility point
 * and line classes, classes with hidden names, and classes that cannot be edited. It then files
 * each remaining class under the model name from TBDataModelClassifier and also under the
 * ALLMODELS model. GetDataModel creates models on demand and keeps them in one dictionary keyed by
 * display name, which the lookup methods and the schema properties read. FdoSchemaList and
 * FdoSchemaListWithFid are built once from the models present at first read and then cached, so
 * Load must run before they are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

using JetBrains.Annotations;

using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Doc.Topologies;
using Autodesk.Map.IM.Data.MetaData;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Data.Provider.FDO.FeatureServiceWrapper;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.Utilities;

using Autodesk.Gis.Map.Platform;

namespace Autodesk.Map.IM.Exchange.AddData {
    /// <summary>
    /// Topobase database models, including all the feature classes.
    /// </summary>
    public class TBDataModelCollection {
        /// <summary>
        /// Cache for FdoSchemaList; Load does not reset it, so a later Load leaves the cached list
        /// unchanged.
        /// </summary>
        private List<OSGeo.FDO.Schema.FeatureSchema> fdoSchemaList;
        /// <summary>
        /// Cache for FdoSchemaListWithFid, with the same lifetime as fdoSchemaList.
        /// </summary>
        private List<OSGeo.FDO.Schema.FeatureSchema> fdoSchemaListWithFid;
        /// <summary>
        /// Cache for FdoSchemaAllInOne, holding the first schema that DescribeSchema returns on the
        /// feature source.
        /// </summary>
        private OSGeo.FDO.Schema.FeatureSchema fdoSchemaAllInOne;

        /// <summary>
        /// The modeling service connection.
        /// </summary>
        protected Autodesk.Gis.Map.Platform.ModelingService.IConnection msconnection;

        /// <summary>
        /// The Topobase connection.
        /// </summary>
        protected TBConnection tbConnection;

        /// <summary>
        /// The original feature schema.
        /// </summary>
        protected OSGeo.FDO.Schema.FeatureSchema originalFeatureSchema;
        #region ctor
        /// <summary>
        /// Creates instance of the <see cref="TBDataModelCollection"/> class.
        /// </summary>
        /// <param name="tbconnection">Topobase connection.</param>
        public TBDataModelCollection(TBConnection tbconnection) {
            tbConnection = tbconnection;
            // The dictionary must exist before Load or GetDataModel run, because both add to it
            // without a null check.
            dataModels = new Dictionary<string, TBDataModel>();

            // GetDataModel passes this same collection to every TBDataModel it creates. The setter
            // is protected, so a subclass can replace the names.
            SystemProperties = new StringCollection();
            SystemProperties.Add("FID");
            SystemProperties.Add("FID_ATTR");
            SystemProperties.Add("F_CLASS_ID_ATTR");
        }
        /// <summary>
        /// Creates instance of the <see cref="TBDataModelCollection"/> class.
        /// </summary>
        /// <param name="tbconnection"></param>
        /// <param name="msconnection">Modeling connection.</param>
        public TBDataModelCollection(TBConnection tbconnection, Autodesk.Gis.Map.Platform.ModelingService.IConnection msconnection) : this(tbconnection) {
            this.msconnection = msconnection;
            OSGeo.FDO.Schema.FeatureSchemaCollection schemaCollection;
            // The command is disposed once Execute returns, but the schema collection it returned
            // stays in use.
            using (OSGeo.FDO.Commands.Schema.IDescribeSchema cmd = (OSGeo.FDO.Commands.Schema.IDescribeSchema)this.msconnection.CreateCommand(OSGeo.FDO.Commands.CommandType.CommandType_DescribeSchema)) {
                schemaCollection = cmd.Execute();
            }

            // Only the schema named IndustryModelSchema is kept; the rest of the collection is
            // discarded.
            originalFeatureSchema = schemaCollection["IndustryModelSchema"];
        }
        #endregion

        #region Load TBDataModeCollection
        /// <summary>
        /// Load topobase database models from the given connection.
        /// </summary>
        public virtual void Load() {
            // Only the models are cleared here; the cached schema lists from an earlier read stay
            // as they were.
            dataModels.Clear();
            // temp code for one single model
            var tbModel = GetDataModel(Resources.ALLMODELS);
            // The classifier gives this model its FDO name, which this line then overwrites; every
            // class accepted below is also added to it.
            tbModel.DataModelFdoName = "AllModels";

            // Serves as a set of excluded classes, and the int values are unused. Each Add is
            // guarded by ContainsKey because Add throws on a duplicate key.
            Dictionary<FeatureClass, int> ignoreFeatureClasses = new Dictionary<FeatureClass, int>();
            if (null != tbConnection.Topologies) {
                foreach (Topology topology in tbConnection.Topologies) {
                    // Topologies of type Types, and those without support classes, add nothing.
                    // The support classes of every other topology are excluded.
                    if (topology.Type == TopologyType.Types || null == topology.SupportFeatureClasses) {
                        continue;
                    }

                    foreach (FeatureClass featureClass in topology.SupportFeatureClasses) {
                        if (!ignoreFeatureClasses.ContainsKey(featureClass)) {
                            ignoreFeatureClasses.Add(featureClass, 0);
                        }
                    }
                }
            }

            if (null != tbConnection.Utilities) {
                foreach (var utility in tbConnection.Utilities) {
                    // Each utility's point and line classes are excluded when present; a null
                    // class is skipped.
                    if (null != utility.PointFeatureClass && !ignoreFeatureClasses.ContainsKey(utility.PointFeatureClass))
                        ignoreFeatureClasses.Add(utility.PointFeatureClass, 0);
                    if (null != utility.LineFeatureClass && !ignoreFeatureClasses.ContainsKey(utility.LineFeatureClass))
                        ignoreFeatureClasses.Add(utility.LineFeatureClass, 0);
                }
            }

            foreach (var featureClass in tbConnection.FeatureClasses) {
                // Name prefix check, case-insensitive. The loop stops at the first matching prefix
                // and adds the class only if it is not already excluded.
                foreach (string prefix in TopobaseSchemaHelper.HiddenClassPrefixNames) {
                    if (featureClass.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                        if (ignoreFeatureClasses.ContainsKey(featureClass))
                            break;
                        ignoreFeatureClasses.Add(featureClass, 0);
                        break;
                    }
                }
                // Name suffix check, case-insensitive, with the same stop-at-first-match rule as
                // the prefix loop.
                foreach (string postfix in TopobaseSchemaHelper.HiddenClassPostfixNames) {
                    if (featureClass.Name.EndsWith(postfix, StringComparison.OrdinalIgnoreCase)) {
                        if (ignoreFeatureClasses.ContainsKey(featureClass))
                            break;
                        ignoreFeatureClasses.Add(featureClass, 0);
                        break;
                    }
                }
                // An exact, case-insensitive name match against the hidden relation class names.
                foreach (string relateClassName in TopobaseSchemaHelper.HiddenRelationClassNames) {
                    if (featureClass.Name.Equals(relateClassName, StringComparison.OrdinalIgnoreCase)) {
                        if (ignoreFeatureClasses.ContainsKey(featureClass))
                            break;
                        ignoreFeatureClasses.Add(featureClass, 0);
                        break;
                    }
                }
                // Any class without a table, read-only, a model class or not a table is excluded,
                // whatever its name.
                if (featureClass.TableDoesNotExist || featureClass.ReadOnly || featureClass.IsModelFeatureClass || !featureClass.IsTable) {
                    if (!ignoreFeatureClasses.ContainsKey(featureClass)) {
                        ignoreFeatureClasses.Add(featureClass, 0);
                    }
                }
            }
              
            foreach (FeatureClass featureClass in tbConnection.FeatureClasses) {
                // A class for which the classifier returns null has no model and is skipped, even
                // if it was not excluded.
                string modelName = TBDataModelClassifier.Instance.GetModelName(featureClass.Name);
                if (null != modelName && !ignoreFeatureClasses.ContainsKey(featureClass)) {
                    var featureClassModel = GetDataModel(modelName);
                    // For example, if the classifier maps class X to model Water, the Water model
                    // is created when first needed and X is added to it. Only a non-null result is
                    // added to the ALLMODELS model as well.
                    FeatureClass newFeatureClass = featureClassModel.TryAddFeatureClass(featureClass.Name);
                    if (null != newFeatureClass) {
                        tbModel.AddFeatureClass(newFeatureClass);
                    }
                }
            }

        }        
        #endregion

        #region FDO Properties

        /// <summary>
        /// Gets the collection of Feature Schemas of all of the data models, special for DataDictionary.
        /// </summary>
        public virtual List<OSGeo.FDO.Schema.FeatureSchema> FdoSchemaList {
            get {
                if (null != fdoSchemaList)
                    return fdoSchemaList;
                // Built from each model's FdoSchema.
                fdoSchemaList = GetFdoSchemas(true);
                return fdoSchemaList;
            }
        }
        /// <summary>
        /// Gets the collection of Feature Schemas of all of the data models, special for DataDictionary.
        /// </summary>
        public virtual List<OSGeo.FDO.Schema.FeatureSchema> FdoSchemaListWithFid {
            get {
                if (null != fdoSchemaListWithFid)
                    return fdoSchemaListWithFid;
                // Built from each model's FdoSchemaWithFid.
                fdoSchemaListWithFid = GetFdoSchemas(false);
                return fdoSchemaListWithFid;
            }
        }

        /// <summary>
        /// Gets the collecion of all the Feature Schemas of the data models.
        /// </summary>
        /// <seealso cref="FdoSchemaList"/>
        public virtual OSGeo.FDO.Schema.FeatureSchema FdoSchemaAllInOne {
            get {
                if (null != fdoSchemaAllInOne)
                    return fdoSchemaAllInOne;

                // call DescribeSchema to get the whole schema
                var featureSource = Autodesk.Map.IM.Data.Provider.FDO.FeatureServiceWrapper.FeatureServiceManagerFactory.Instance.CurrentFeatureService.GetTranslatedFeatureSourceIdentifer(tbConnection.FeatureSource);
                var featureService = AcMapServiceFactory.GetService(OSGeo.MapGuide.MgServiceType.FeatureService) as AcMapFeatureService;
                var conn = featureService.GetFdoConnection(featureSource);
                // Describes the schema over the FDO connection of the current feature service, not
                // over the modeling connection.
                using (OSGeo.FDO.Commands.Schema.IDescribeSchema cmd = (OSGeo.FDO.Commands.Schema.IDescribeSchema)conn.CreateCommand(OSGeo.FDO.Commands.CommandType.CommandType_DescribeSchema)) {
                    OSGeo.FDO.Schema.FeatureSchemaCollection schemaCollection = cmd.Execute();
                    // Only the first schema in the collection is kept and cached.
                    fdoSchemaAllInOne = schemaCollection[0];
                }
                return fdoSchemaAllInOne;
            }
        }
        #endregion

        /// <summary>
        /// Gets the collection of original feature schema.
        /// </summary>
        public OSGeo.FDO.Schema.FeatureSchema OriginalFdoFeatureSchema {
            get {
                return originalFeatureSchema;
            }
        }

        /// <summary>
        /// Gets the collection of data models in class TBDataModelCollection.
        /// </summary>
        [CLSCompliant(false)]
        protected Dictionary<string, TBDataModel> dataModels;

        /// <summary>
        /// Gets the page collection of data models in class TBDataModelCollection.
        /// </summary>
        public TBDataModel GetDataModel([NotNull] string displayModelName) {
            // A null name is rejected before the dictionary lookup, which would throw on a null
            // key.
            if (null == displayModelName) {
                throw new ArgumentNullException("displayModelName");
            }

            // A model is created on the first request for its name; later calls with the same name
            // return that same instance.
            if (!dataModels.ContainsKey(displayModelName)) {

                // The FDO name comes from the classifier's mapping for the display name.
                TBDataModel tbDataModel = new TBDataModel(tbConnection, SystemProperties) {
                    DataModelName = displayModelName,
                    DataModelFdoName = TBDataModelClassifier.Instance.GetModelFdoNameByName(displayModelName) };

                dataModels.Add(displayModelName, tbDataModel);
            }

            return dataModels[displayModelName];
        }

        /// <summary>
        /// Gets the collection of system properties.
        /// </summary>
        public StringCollection SystemProperties {
            get;
            protected set;
        }

        /// <summary>
        /// Get all the page collection of data models in class TBDataModelCollection.
        /// </summary>
        public Dictionary<string, TBDataModel> DataModels {
            get { return dataModels; }
        }

        /// <summary>
        /// Get the data model by the description of it.
        /// </summary>
        /// <param name="description">The model description.</param>
        /// <returns>TBDataModel or <b>null</b>.</returns>
        public TBDataModel GetDataModelByDescription(string description) {

            // A linear scan that compares DataModelName rather than the key and returns the first
            // match in enumeration order, or null.
            foreach (var item in dataModels) {
                if (item.Value.DataModelName == description)
                    return item.Value;
            }
            return null;
        }

        /// <summary>
        /// Get the data model by the FDO name of it.
        /// </summary>
        /// <param name="fdoName">The model FDO name.</param>
        /// <returns>TBDataModel or <b>null</b>.</returns>
        public TBDataModel GetDataModelByFdoName(string fdoName) {

            // A linear scan on DataModelFdoName. Load sets the ALLMODELS model's FDO name to
            // AllModels, so that name finds it.
            foreach (var item in dataModels) {
                if (item.Value.DataModelFdoName == fdoName)
                    return item.Value;
            }
            return null;
        }

        #region private method

        private List<OSGeo.FDO.Schema.FeatureSchema> GetFdoSchemas(bool ignoreFid) {
            List<OSGeo.FDO.Schema.FeatureSchema> result = new List<OSGeo.FDO.Schema.FeatureSchema>();

            bool containsOnlyOneAndAllModels = false;
            bool containsAllAndOthersModels = false;
            // For example, with exactly two models, ALLMODELS and Water, the combined model holds
            // the same classes as Water, so ALLMODELS is skipped and only Water's schema is
            // returned. If the second model is OTHERS, OTHERS is skipped and ALLMODELS is kept.
            // With any other count, every model contributes a schema.
            if (dataModels.Count == 2 && dataModels.ContainsKey(Resources.ALLMODELS)) {
                if (dataModels.ContainsKey(Resources.OTHERS)) {
                    containsAllAndOthersModels = true;
                } else {
                    containsOnlyOneAndAllModels = true;
                }                
            }

            foreach (var model in dataModels) {
                if (containsOnlyOneAndAllModels && model.Key == Resources.ALLMODELS)
                    continue;
                if (containsAllAndOthersModels && model.Key == Resources.OTHERS)
                    continue;
                // The flag selects each model's schema without or with the FID properties.
                OSGeo.FDO.Schema.FeatureSchema schema = ignoreFid ? model.Value.FdoSchema : model.Value.FdoSchemaWithFid;
                result.Add(schema);
            }

            return result;
        }

        #endregion
    }
}
