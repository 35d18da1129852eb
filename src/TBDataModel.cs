/*
 * Collects a chosen set of Topobase feature classes for one data model and turns them into an
 * OSGeo FDO feature schema, alongside a singleton that maps feature class name prefixes to data
 * model names. Callers fill TBDataModel through TryAddFeatureClass or AddFeatureClass, keyed by
 * class name. They then read FdoSchema or FdoSchemaWithFid, which build a schema from the current
 * classes on first access and keep it. The two schemas differ only in whether FID attributes
 * become Int64 properties. TBDataModelClassifier is independent of TBDataModel and holds two
 * lookup tables, filled at construction and by RegisterPrefix.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.Sys;
using Autodesk.Map.IM.Utilities;
using JetBrains.Annotations;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// TBDataModel holds all the information regard to the FDO Schema of a data model
    /// </summary>
    public class TBDataModel
    {
        /// <summary>
        /// FDO schema without FID attribute
        /// </summary>
        OSGeo.FDO.Schema.FeatureSchema fdoSchema = null;

        /// <summary>
        /// FDO schema with FID attribute
        /// </summary>
        OSGeo.FDO.Schema.FeatureSchema fdoSchemaWithFid = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="TBDataModel" /> class.
        /// </summary>
        public TBDataModel(TBConnection conn, StringCollection systemProperties)
        {
            // The dictionary is keyed by feature class name, so each class appears at most once
            // and AddFeatureClass silently ignores repeats.
            FeatureClasses = new Dictionary<string, FeatureClass>();
            TBConnection = conn;
            // Entries are matched against upper-cased attribute names in CreateFdoSchema;
            // StringCollection.Contains is case-sensitive, so only upper-case entries ever exclude
            // an attribute.
            SystemProperties = systemProperties;
        }

        /// <summary>
        /// Gets or sets Data Model Name, which must be unique
        /// </summary>
        public virtual string DataModelName { get; set; }

        /// <summary>
        /// Gets or sets Data Model FDO name, which can be non-unique
        /// </summary>
        public virtual string DataModelFdoName { get; set; }

        /// <summary>
        /// Gets list of Feature classes
        /// </summary>
        /// <value>The feature classes.</value>
        public virtual Dictionary<string, FeatureClass> FeatureClasses { get; protected set; }

        /// <summary>
        /// Gets the TB connection.
        /// </summary>
        /// <value>The TB connection.</value>
        public virtual TBConnection TBConnection
        {
            get; protected set;
        }
        public virtual StringCollection SystemProperties { get; protected set; }

        /// <summary>
        /// Try add feature class.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        public virtual FeatureClass TryAddFeatureClass(string className)
        {
            // Blank names return null without consulting the connection.
            if (String.IsNullOrWhiteSpace(className))
            {
                return null;
            }

            // An already collected class is returned before the connection is consulted, so
            // repeated calls never add a class twice.
            if (FeatureClasses.ContainsKey(className)) // is already added
            {
                return FeatureClasses[className];
            }

            // With no connection there is nothing to resolve the name against.
            if (TBConnection == null)
            {
                return null;
            }

            var fc = TBConnection.FeatureClasses[className];
            if (fc == null)
            {
                return null;
            }

            // Utility feature classes, meaning those for which the factory returns an instance,
            // are accepted without the table checks below.
            var utilFeatClass = UtilityFeatureClassFactory.GetInstance(fc);
            if (utilFeatClass != null)
            {
                AddFeatureClass(fc);
                return fc;
            }

            // Other classes are rejected when their table is missing, they are read-only, they are
            // model feature classes or they are not tables. In each case the caller sees null, the
            // same result as for an unknown name.
            if (fc.TableDoesNotExist || fc.ReadOnly || fc.IsModelFeatureClass || !fc.IsTable)
            {
                return null;
            }
            // The class is stored under fc.Name, and CreateFdoSchema later uses that key as the
            // FDO class name.
            AddFeatureClass(fc);
            return fc;
        }

        /// <summary>
        /// Add feature class
        /// </summary>
        /// <param name="featClass">The feature class.</param>
        public virtual void AddFeatureClass(FeatureClass featClass)
        {
            // Null and names already present are ignored, so the first instance registered under a
            // name is the one kept.
            if (featClass == null || FeatureClasses.ContainsKey(featClass.Name))
            {
                return;
            }

            FeatureClasses.Add(featClass.Name, featClass);
        }

        /// <summary>
        /// Remove feature class
        /// </summary>
        /// <param name="className">The class name.</param>
        public virtual void RemoveFeatureClass(string className)
        {
            // An unknown name is a no-op rather than an error.
            if (FeatureClasses.ContainsKey(className))
            {
                FeatureClasses.Remove(className);
            }
        }

        /// <summary>
        /// Clears FeatureClasses.
        /// </summary>
        public virtual void Clear()
        {
            // Only the collected classes are cleared; schemas already built by FdoSchema or
            // FdoSchemaWithFid stay cached.
            FeatureClasses.Clear();
        }

        /// <summary>
        /// Gets the Fdo schema
        /// </summary>
        /// <value></value>
        public OSGeo.FDO.Schema.FeatureSchema FdoSchema
        {
            get
            {
                // Built once on first access and reused; feature classes added or removed later
                // are not reflected in the returned schema.
                if (fdoSchema != null)
                {
                    return fdoSchema;
                }

                // Passing true leaves out every attribute whose upper-cased name starts with the
                // FID prefix.
                fdoSchema = this.CreateFdoSchema(true);
                return fdoSchema;
            }
        }

        public OSGeo.FDO.Schema.FeatureSchema FdoSchemaWithFid
        {
            get
            {
                if (fdoSchemaWithFid != null)
                {
                    return fdoSchemaWithFid;
                }

                // Passing false keeps FID attributes, each as an Int64 data property.
                fdoSchemaWithFid = this.CreateFdoSchema(false);
                return fdoSchemaWithFid;
            }
        }

        /// <summary>
        /// create fdo schema
        /// </summary>
        /// <returns></returns>
        private OSGeo.FDO.Schema.FeatureSchema CreateFdoSchema(bool ignoreFid)
        {
            // The FDO schema takes DataModelFdoName as its name and DataModelName as its
            // description. Both are read here, at first schema access, so they must be set before
            // then.
            OSGeo.FDO.Schema.FeatureSchema fdoSchema = new OSGeo.FDO.Schema.FeatureSchema(DataModelFdoName, DataModelName);
            OSGeo.FDO.Schema.ClassCollection fdoclasses = fdoSchema.Classes;

            // create one FDO class for eqch feature class
            foreach (var item in FeatureClasses)
            {
                // create FDO feature class
                var fdoClass = new OSGeo.FDO.Schema.FeatureClass(item.Key, item.Value.Caption);
                // Each dictionary entry becomes one concrete FDO feature class, named by its key
                // and described by its caption.
                fdoClass.IsAbstract = false;
                var utilFeatClass = UtilityFeatureClassFactory.GetInstance(item.Value);
                var isUtilityClass = (utilFeatClass == null) ? false : true;

                // create FDO properties
                foreach (var attr in item.Value.Attributes)
                {
                    // System attributes are skipped by testing the upper-cased name; for example,
                    // an attribute named "Id" is tested as "ID".
                    if (this.SystemProperties.Contains(attr.Name.ToUpper()))
                    {
                        continue;
                    }

                    // Datum Geodetic Control FID_(ANO_BE_ELEVATION_360_T_ANO_BE_DATUM)
                    // it causes error, as Fdo uses '_' for joint name
                    if (IsFidAttribute(attr.Name))
                    {
                        // FID attributes are either dropped or added as Int64 data properties, and
                        // never go through CreateFdoProperty.
                        if (ignoreFid)
                        {
                            continue;
                        }
                        var fid = new OSGeo.FDO.Schema.DataPropertyDefinition(attr.Name, attr.Caption);
                        fid.DataType = OSGeo.FDO.Schema.DataType.DataType_Int64;
                        fdoClass.Properties.Add(fid);
                        continue;
                    }

                    OSGeo.FDO.Schema.PropertyDefinition prop = TopobaseSchemaHelper.CreateFdoProperty(attr, item.Value);
                    fdoClass.Properties.Add(prop);
                    // For ordinary classes, the class's own geometry attribute becomes the FDO
                    // geometry property. The as-cast yields null if the helper built a
                    // non-geometric property for it.
                    if (!isUtilityClass && attr == item.Value.Attributes.Geometry)
                    {
                        fdoClass.GeometryProperty = prop as OSGeo.FDO.Schema.GeometricPropertyDefinition;
                    }
                }

                // For a utility class, the attributes of utilFeatClass.GeomFeatureClass are merged
                // into the same FDO class, and that class supplies the geometry property.
                if (isUtilityClass)
                {
                    FeatureClass geomFeatClass = utilFeatClass.GeomFeatureClass;

                    // create FDO properties
                    foreach (var attr in geomFeatClass.Attributes)
                    {
                        // Names already taken by the first class's attributes are skipped, so on a
                        // name clash that earlier definition wins.
                        if (this.SystemProperties.Contains(attr.Name.ToUpper()) || fdoClass.Properties.Contains(attr.Name))
                        {
                            // system fields
                            continue;
                        }

                        // designGeometry
                        if (attr == geomFeatClass.Attributes.Geometry)
                        {
                            // The geometry property is built here rather than by
                            // CreateFdoProperty: its geometry types come from the utility's
                            // GeometryType, with elevation and without measure.
                            var geometryProp = new OSGeo.FDO.Schema.GeometricPropertyDefinition(attr.Name, attr.Caption);
                            geometryProp.SpecificGeometryTypes = TopobaseSchemaHelper.ConvertGeometryType(utilFeatClass.GeometryType);
                            geometryProp.HasElevation = true;
                            geometryProp.HasMeasure = false;
                            fdoClass.Properties.Add(geometryProp);
                            fdoClass.GeometryProperty = geometryProp;
                            continue;
                        }

                        // Same FID rule as for the first class: dropped when ignoring FIDs,
                        // otherwise added as Int64.
                        if (IsFidAttribute(attr.Name))
                        {
                            if (ignoreFid)
                            {
                                continue;
                            }

                            var fid = new OSGeo.FDO.Schema.DataPropertyDefinition(attr.Name, attr.Caption);
                            fid.DataType = OSGeo.FDO.Schema.DataType.DataType_Int64;
                            fdoClass.Properties.Add(fid);
                            continue;
                        }
                        OSGeo.FDO.Schema.PropertyDefinition prop = TopobaseSchemaHelper.CreateFdoProperty(attr, item.Value);
                        fdoClass.Properties.Add(prop);
                    }
                }

                fdoclasses.Add(fdoClass);
            }

            // AcceptChanges commits the added classes and properties as the schema's current state
            // before it is returned and cached.
            fdoSchema.AcceptChanges();
            return fdoSchema;
        }

        /// <summary>
        /// Determines whether the attribute is an FID attribute.
        /// </summary>
        /// <param name="attrName"></param>
        /// <returns></returns>
        private static bool IsFidAttribute([NotNull] string attrName)
        {
            if (attrName == null)
            {
                throw new ArgumentNullException(nameof(attrName));
            }

            // The name is upper-cased before the prefix test, so the match ignores case only if
            // FIDPropertyPrefix itself is upper-case.
            if (attrName.ToUpper().StartsWith(TopobaseSchemaHelper.FIDPropertyPrefix))
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Process-wide singleton created when the type initializes; the tables it holds are shared by
    /// every caller of Instance.
    /// </summary>
    public sealed class TBDataModelClassifier
    {
        /// <summary>
        /// One table maps upper-cased prefixes to model display names, the other maps display names
        /// to FDO model names. Together they let GetModelFdoNameByName take a result of
        /// GetModelName to its FDO name.
        /// </summary>
        private Dictionary<string, string> prefix2Model = new Dictionary<string, string>();
        private Dictionary<string, string> modelName2FdoName = new Dictionary<string, string>();
        private static TBDataModelClassifier instance = new TBDataModelClassifier();
        private TBDataModelClassifier()
        {
            // Five built-in models; the display names come from resources, while the FDO names are
            // fixed strings.
            RegisterPrefix("EL_", Resources.ELECTRIC, "Electric");
            RegisterPrefix("WA_", Resources.WATER, "Water");
            RegisterPrefix("WW_", Resources.WASTEWATER, "WasteWater");
            RegisterPrefix("TB_SUR_", Resources.SURVEY, "Survey");
            RegisterPrefix("GA_", Resources.GAS, "Gas");
        }

        public static TBDataModelClassifier Instance
        {
            get
            {
                return instance;
            }
        }

        public void RegisterPrefix(string prefix, string modelName, string modelFdoName)
        {
            // Blank arguments throw. A prefix or model name already registered makes
            // Dictionary.Add throw, and if only the second Add fails, the prefix entry stays
            // registered.
            if (string.IsNullOrWhiteSpace(modelName) || string.IsNullOrWhiteSpace(modelFdoName) || string.IsNullOrWhiteSpace(prefix))
                throw new ArgumentNullException();

            prefix2Model.Add(prefix.ToUpper(), modelName);
            modelName2FdoName.Add(modelName, modelFdoName);
        }

        public string GetModelNameByPrefix(string prefix)
        {
            // Exact lookup of a whole prefix, ignoring case: "wa_" finds WATER, while "WA_PIPE"
            // matches no key and falls back to OTHERS.
            if (string.IsNullOrEmpty(prefix))
            {
                return null;
            }
            var key = prefix.ToUpper();
            if (prefix2Model.ContainsKey(key))
            {
                return prefix2Model[key];
            }

            return Resources.OTHERS;
        }

        public string GetModelFdoNameByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            // The lookup by display name is case-sensitive. Any name not registered yields
            // "Other", including the OTHERS fallback unless it has been registered.
            if (modelName2FdoName.ContainsKey(name))
            {
                return modelName2FdoName[name];
            }
            return "Other";
        }

        public string GetModelName(string featureClassName)
        {
            if (string.IsNullOrEmpty(featureClassName))
            {
                return null;
            }
            // Prefix match on the upper-cased class name: "wa_pipe" becomes "WA_PIPE", which
            // starts with "WA_" and returns WATER. The first match in dictionary enumeration order
            // wins, which matters only for overlapping prefixes.
            var key = featureClassName.ToUpper();

            foreach (KeyValuePair<string, string> item in prefix2Model)
            {
                if (key.StartsWith(item.Key))
                {
                    return item.Value;
                }
            }

            return Resources.OTHERS;
        }
    }
}
