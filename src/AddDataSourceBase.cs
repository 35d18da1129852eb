/*
 * Base class for add-data sources. It holds an FDO connection description, a list of
 * coordinate-system overrides, a forward schema mapping and, for types that declare merge-back
 * support, a reverse mapping used to write data back. Profiles save this state through GetProfile
 * and restore it through LoadProfile, which applies a profile only when its source schema name
 * matches one of the connection's schemas. While no explicit reverse mapping is assigned, one is
 * regenerated from the forward mapping on each read by inverting simple arithmetic expressions and
 * range tables property by property. Lock and Unlock keep a reference count, and reaching zero
 * disposes the source, which clears the connection's cache.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Gis.Map.Platform.SyncService;
using Autodesk.Map.IM.Exchange.AddData.Context;
using OSGeo.FDO.Schema;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Runtime;
using OSGeo.FDO.Commands.Feature;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Geometry;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.CommandRegistry.API;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.Platform;
using Autodesk.Map.IM.Collections.Generic;
using Autodesk.Map.IM.Exchange.AddData.ExchangeFormats.FDO;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// This class represents a Source Fdo DataObject.
    /// </summary>
    public abstract class AddDataSourceBase : ContextBase, IAddDataSource, ICloneable, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddDataSourceBase"/> class.
        /// </summary>
        public AddDataSourceBase()
        {
            // Starting dirty makes the first read of IsSchemaMappingValid compute a result instead
            // of returning the field's default of false.
            this.IsSchemaMappingValidDirty = true;
            // Goes through the property setter, which consults SupportsMergeBack for the runtime
            // type, so even here the flag can only be true for types that support merge-back.
            this.IsMergeBackSource = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AddDataSourceBase"/> class.
        /// </summary>
        /// <param name="profileSchema">The profile schema.</param>
        protected AddDataSourceBase(AddDataProfileSchema profileSchema)
        {
            // Loads with matchConnection false, so only the schema-name match decides. Because
            // LoadProfile and GetSchemaList are virtual, overrides in a derived class run before
            // that class's own constructor body has run.
            LoadProfile(profileSchema, false);
        }

        #region IAddDataSource Members

        /// <summary>
        /// Gets or sets the connection info.
        /// </summary>
        /// <value>
        /// The connection info.
        /// </value>
        public virtual FdoConnectionInfo ConnectionInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the coordinate system list.
        /// </summary>
        /// <value>
        /// The coordinate system list.
        /// </value>
        public virtual CSOverridingContextList CoordinateSystemList
        {
            get;
            set;
        }

        private string _coordSysDesc;
        /// <summary>
        /// Gets or sets the coordinate system description.
        /// </summary>
        /// <value>
        /// The coordinate system description.
        /// </value>
        public virtual string CoordinateSystemDescription
        {
            get { return _coordSysDesc; }
            set
            {
                // Notification is raised only on an actual change, so assigning the same
                // description twice raises a single event.
                if (_coordSysDesc != value)
                {
                    _coordSysDesc = value;
                    NotifyChange("CoordinateSystemDescription");
                }
            }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public virtual string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the manager.
        /// </summary>
        /// <value>
        /// The manager.
        /// </value>
        public AddDataManager Manager
        {
            get;
            set;
        }

        /// <summary>
        /// Whether this data source supports MergeBack feature.
        /// True: load this data source as a MergeBack source.
        /// False: load this data source as a normal source.
        /// </summary>
        public virtual bool SupportsMergeBack
        {
            get
            {
                // Decided by the SupportsMergeback attribute on the runtime type and evaluated
                // again on every call, so a derived class gains or loses merge-back support purely
                // through that attribute.
                return SupportsMergebackAttribute.DataSourceSupportsMergeback(GetType());
            }
        }

        private bool _isMergeBackSource = false;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is merge back source.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is merge back source; otherwise, <c>false</c>.
        /// </value>
        public bool IsMergeBackSource
        {
            get
            {
                return _isMergeBackSource;
            }
            set
            {
                // For a type without merge-back support any assignment stores false, so setting
                // true is silently ignored instead of failing.
                if (SupportsMergeBack)
                {
                    _isMergeBackSource = value;
                }
                else
                {
                    _isMergeBackSource = false;
                }
            }
        }

        /// <summary>
        /// Gets the exchange options.
        /// </summary>
        /// <returns></returns>
        public virtual int GetExchangeOptions()
        {
            // Base sources report no exchange options; derived sources override to return their
            // own flags.
            return 0;
        }

        /// <summary>
        /// Gets the merge options.
        /// </summary>
        /// <returns></returns>
        public virtual int GetMergeOptions()
        {
            // Base sources report no merge options; derived sources override this.
            return 0;
        }

        /// <summary>
        /// Hands this source to CSOverridingUtil, which is where the spatial context information is
        /// set up.
        /// </summary>
        public void InitializeCoordinateSystems()
        {
            CSOverridingUtil.InitializeSpatialContextInfo(this);
        }
        /// <summary>
        /// Updates the coordinate system overriding.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void UpdateCoordinateSystemOverriding(CSOverridingContextList arg)
        {
            // The list is stored even when it is null or empty. In that case the method returns
            // early and CoordinateSystemDescription keeps its previous value.
            CoordinateSystemList = arg;
            if (arg == null || arg.Count == 0)
            {
                return;
            }
            // A context's effective code is its override when one is set, and otherwise its
            // original code.
            Func<CSOverridingContext, string> getCsCode = delegate(CSOverridingContext csOverridingContext)
                                                              {
                                                                  return
                                                                      String.IsNullOrEmpty(
                                                                          csOverridingContext.OverridingCSCode)
                                                                          ? csOverridingContext.OriginalCSCode
                                                                          : csOverridingContext.OverridingCSCode;
                                                              };
            string csCode = getCsCode(arg[0]);
            if (arg.Count > 1)
            {
                // Ordinal comparison against the first context's effective code. For example,
                // effective codes "A", "A" give "A", while "A", "B" give the MULTIPLE_CS resource
                // text.
                var sameCs = arg.Skip(1).All(context => String.Equals(csCode, getCsCode(context), StringComparison.Ordinal));
                if (!sameCs)
                {
                    csCode = Resources.MULTIPLE_CS;
                }
            }
            // The setter notifies listeners only when the computed text differs from the current
            // one.
            CoordinateSystemDescription = csCode;
        }

        /// <summary>
        /// Gets the profile.
        /// </summary>
        /// <returns></returns>
        public virtual AddDataProfileSchema GetProfile()
        {
            // Only contexts with a non-empty override are saved, keyed by spatial context name, so
            // contexts that keep their original code leave no entry.
            HashMap<string, string> csOverrides = new HashMap<string, string>();
            // CoordinateSystemList is dereferenced with no null check, so it must be set, for
            // example by UpdateCoordinateSystemOverriding, before a profile is taken.
            if (CoordinateSystemList.HasCoordinateSystemOverridden)
            {
                foreach (CSOverridingContext contxt in CoordinateSystemList)
                {
                    if (!string.IsNullOrEmpty(contxt.OverridingCSCode))
                    {
                        csOverrides.Add(contxt.SpatialContextName, contxt.OverridingCSCode);
                    }
                }
            }

            // The profile's connection id is later matched by LoadProfile against either
            // ConnectionId or SafeConnectionString, ignoring case.
            AddDataProfileSchema profileSchema = new AddDataProfileSchema(Description, ConnectionInfo.ConnectionId,
                                                            SchemaMapping, csOverrides, null);
            profileSchema.SafeConnectionString = ConnectionInfo.SafeConnectionString;
            profileSchema.ProviderName = ConnectionInfo.ProviderName;
            profileSchema.DataSource = GetType().FullName;
            profileSchema.IsMergeBackSource = IsMergeBackSource;
            // The connection dictionary is copied entry by entry, so later changes to
            // ConnectionInfo.Dictionary do not affect the profile.
            foreach (KeyValuePair<string, string> kv in ConnectionInfo.Dictionary)
            {
                profileSchema.ConnectionDictionary.Add(kv.Key, kv.Value);
            }
            // Only merge-back types save a reverse mapping. While the reverse mapping is default,
            // reading ReverseSchemaMapping generates one, and the default flag saved beside it
            // makes LoadProfile discard it again.
            if (SupportsMergeBack)
            {
                profileSchema.ReverseMappingSchema = ReverseSchemaMapping;
                profileSchema.IsReverseMappingDefault = IsReverseMappingDefault;
            }          
            return profileSchema;
        }

        /// <summary>
        /// Loads the profile.
        /// </summary>
        /// <param name="profile">The profile.</param>
        public void LoadProfile(AddDataProfile profile)
        {
            //match connection;
            foreach (AddDataProfileSchema dataProfile in profile)
            {
                // Each schema in the profile is tried with connection matching on, and the results
                // are ignored. When several schemas match, the last one applied wins.
                LoadProfile(dataProfile);
            }
        }

        /// <summary>
        /// Loads the profile.
        /// </summary>
        /// <param name="profileSchema">The profile schema.</param>
        /// <param name="matchConnection">if set to <c>true</c> [match connection].</param>
        /// <returns></returns>
        public virtual bool LoadProfile(AddDataProfileSchema profileSchema, bool matchConnection = true)
        {
            bool isSchemaMatched = false;
            // With matching on, the profile's ConnectionId must equal this source's ConnectionId
            // or SafeConnectionString, case-insensitively. Otherwise nothing is loaded and false
            // is returned.
            if (!matchConnection ||
                string.Compare(profileSchema.ConnectionId, ConnectionInfo.ConnectionId, true) == 0
                    || string.Compare(profileSchema.ConnectionId, ConnectionInfo.SafeConnectionString, true) == 0)
            {
                // Schema names are compared case-insensitively with the mapping's source schema,
                // and the first match ends the search.
                foreach (FeatureSchema schema in GetSchemaList())
                {
                    if (string.Compare(schema.Name, profileSchema.MappingSchema.SourceSchemaName, true) == 0)
                    {
                        //sync schema if both found
                        this.SchemaMapping = profileSchema.MappingSchema;

                        // Non-merge-back types never keep a reverse mapping.
                        if (!this.SupportsMergeBack)
                        {
                            this.ReverseSchemaMapping = null;
                        }
                        else
                        {
                            // Assigning null returns the reverse mapping to default, so the getter
                            // regenerates it from the forward mapping just set. A non-null saved
                            // mapping becomes an explicit override.
                            this.ReverseSchemaMapping = profileSchema.IsReverseMappingDefault ? null : profileSchema.ReverseMappingSchema;
                        }
                        
                        isSchemaMatched = true;
                        break;
                    }
                }

                // If no schema matched, the connection dictionary, merge-back flag and
                // coordinate-system overrides are all left untouched.
                if (isSchemaMatched)
                {
                    //update connect dictionary
                    IsMergeBackSource = profileSchema.IsMergeBackSource;
                    // The dictionary is cleared first so keys from earlier settings do not
                    // survive. A null profile dictionary therefore leaves it empty.
                    ConnectionInfo.Dictionary.Clear();
                    if (profileSchema.ConnectionDictionary != null)
                    {
                        foreach (KeyValuePair<string, string> kv in profileSchema.ConnectionDictionary)
                        {
                            ConnectionInfo.Dictionary.Add(kv.Key, kv.Value);
                        }
                    }

                    if (CoordinateSystemList != null)
                    {
                        // Every context takes its override from the profile by spatial context
                        // name. A context missing from the profile has any current override
                        // cleared to null.
                        foreach (CSOverridingContext ctx in CoordinateSystemList)
                        {
                            string csCode;
                            if (profileSchema.CsOverrides != null &&
                                profileSchema.CsOverrides.TryGetValue(ctx.SpatialContextName, out csCode))
                            {
                                ctx.OverridingCSCode = csCode;
                            }
                            else
                            {
                                ctx.OverridingCSCode = null;
                            }
                        }
                    }
                    // Recomputes the description from the overrides just applied. It also runs
                    // when the list is null, in which case it only stores null.
                    UpdateCoordinateSystemOverriding(CoordinateSystemList);
                }
            }
            return isSchemaMatched;
        }

        /// <summary>
        /// True until a non-null reverse mapping is assigned, and while true the reverse mapping is
        /// regenerated from the forward mapping.
        /// </summary>
        private bool _isReverseMappingDefault = true;

        /// <summary>
        /// Gets or sets the schema mapping.
        /// </summary>
        /// <value>
        /// The schema mapping.
        /// </value>
        public virtual MappingSchema SchemaMapping
        {
            get
            {
                return _schemaMapping;
            }
            set
            {
                // Assigning the same mapping again does nothing: validity is not marked dirty and
                // no change is raised.
                if (_schemaMapping != value)
                {
                    _schemaMapping = value;
                    IsSchemaMappingValidDirty = true;
                    // A generated reverse mapping belongs to the old forward mapping and is
                    // dropped. An explicitly assigned one survives a change of the forward
                    // mapping.
                    if (_isReverseMappingDefault || !SupportsMergeBack)
                    {
                        _reverseSchemaMapping = null;
                    }
                    NotifyChange("SchemaMapping");
                }
            }
        }
        private MappingSchema _schemaMapping;

        /// <summary>
        /// Gets or sets the reverse schema mapping.
        /// </summary>
        /// <value>
        /// The reverse schema mapping.
        /// </value>
        public virtual MappingSchema ReverseSchemaMapping
        {
            get
            {
                // The getter has side effects. It clears the stored value for non-merge-back
                // types.
                if (!SupportsMergeBack)
                {
                    _reverseSchemaMapping = null;
                }
                else if (IsReverseMappingDefault)
                {
                    // While default, every read rebuilds the reverse mapping through
                    // GenerateReverseMapping and the schema list, so each read can return a new
                    // object.
                    _reverseSchemaMapping = GenerateReverseMapping(SchemaMapping);
                }
                return _reverseSchemaMapping;
            }
            set
            {
                // Only null may be assigned on a type without merge-back support; any other value
                // throws NotImplementedException.
                if (!SupportsMergeBack && value != null)
                {
                    throw new NotImplementedException(Resources.SourceNotSupportsMergeBack);
                }
                // Null switches back to generated mode, and any non-null value pins an explicit
                // mapping.
                _isReverseMappingDefault = (value == null);
                _reverseSchemaMapping = value;
            }
        }
        private MappingSchema _reverseSchemaMapping;

        private bool _isSchemaMappingValid;

        /// <summary>
        /// Gets a value indicating whether [is schema mapping valid].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is schema mapping valid]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsSchemaMappingValid
        {
            get
            {
                // The result is cached until IsSchemaMappingValidDirty is set again. The
                // SchemaMapping setter sets that flag; a caller that changes the mapping in place
                // must set it to get a fresh answer.
                if (IsSchemaMappingValidDirty)
                {
                    // The flag is cleared before evaluating, so each of the early returns below
                    // leaves a cached result.
                    IsSchemaMappingValidDirty = false;
                    // The mapping must exist, name both schemas, and contain at least one class.
                    // Otherwise it is invalid.
                    if (_schemaMapping == null) { _isSchemaMappingValid = false; return _isSchemaMappingValid; }
                    if (string.IsNullOrEmpty(_schemaMapping.TargetSchemaName)) { _isSchemaMappingValid = false; return _isSchemaMappingValid; }
                    if (string.IsNullOrEmpty(_schemaMapping.SourceSchemaName)) { _isSchemaMappingValid = false; return _isSchemaMappingValid; }
                    if (_schemaMapping.MappingClasses == null) { _isSchemaMappingValid = false; return _isSchemaMappingValid; }
                    if (_schemaMapping.MappingClasses.Count == 0) { _isSchemaMappingValid = false; return _isSchemaMappingValid; }
                    // The mapping is valid as soon as one class with both class names has one
                    // property with both property names. For classes A→"" and B→C with properties
                    // x→"" and y→z, A and x are skipped and y→z makes the mapping valid.
                    foreach (MappingClass mappingClass in _schemaMapping.MappingClasses)
                    {
                        if (string.IsNullOrEmpty(mappingClass.SourceClassName)) { continue; }
                        if (string.IsNullOrEmpty(mappingClass.TargetClassName)) { continue; }
                        if (mappingClass.MappingProperties == null) { continue; }
                        if (mappingClass.MappingProperties.Count == 0) { continue; }

                        foreach (MappingProperty prop in mappingClass.MappingProperties)
                        {
                            if (string.IsNullOrEmpty(prop.SourcePropertyName)) { continue; }
                            if (string.IsNullOrEmpty(prop.TargetPropertyName)) { continue; }

                            _isSchemaMappingValid = true;
                            return _isSchemaMappingValid;
                        }
                    }
                    // No class held a fully named property pair.
                    _isSchemaMappingValid = false; return _isSchemaMappingValid;

                }
                else
                {
                    return _isSchemaMappingValid;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is schema mapping valid dirty].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is schema mapping valid dirty]; otherwise, <c>false</c>.
        /// </value>
        public bool IsSchemaMappingValidDirty
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name of the utility attribute feature class.
        /// </summary>
        /// <value>
        /// The name of the utility attribute feature class.
        /// </value>
        public virtual IEnumerable<string> UtilityAttributeFeatureClassNames
        {
            // The base returns null rather than an empty sequence, so callers must handle null.
            get { return null; }
        }

        /// <summary>
        /// Gets the name of the utility geometry feature class.
        /// </summary>
        /// <value>
        /// The name of the utility geometry feature class.
        /// </value>
        public virtual IEnumerable<string> UtilityGeometryFeatureClassNames
        {
            // The base returns null rather than an empty sequence, so callers must handle null.
            get { return null; }
        }
        /// <summary>
        /// Gets a value indicating whether [is reverse mapping default].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is reverse mapping default]; otherwise, <c>false</c>.
        /// </value>
        public bool IsReverseMappingDefault
        {
            get
            {
                return _isReverseMappingDefault;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is duplicatable.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is duplicatable; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsDuplicatable
        {
            // Base sources allow duplication; derived sources can override this to forbid it.
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether [is1 to many feature mapping allowed].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is1 to many feature mapping allowed]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool Is1ToManyFeatureMappingAllowed
        {
            // One-to-many feature mapping is refused unless a derived source overrides this.
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether [is many to1 feature mapping allowed].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is many to1 feature mapping allowed]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsManyTo1FeatureMappingAllowed
        {
            // Many-to-one feature mapping is refused unless a derived source overrides this.
            get { return false; }
        }

        /// <summary>
        /// Creates the open source connection.
        /// </summary>
        /// <returns></returns>
        public virtual IConnection CreateOpenSourceConnection()
        {
            // Returns the connection held by ConnectionInfo instead of building a new one, or null
            // when there is no ConnectionInfo.
            if (ConnectionInfo == null)
            {
                return null;
            }
            return ConnectionInfo.Connection;
        }

        /// <summary>
        /// Creates the sync source provider.
        /// </summary>
        /// <returns></returns>
        public ISyncSourceProvider CreateSyncSourceProvider()
        {
            // Non-merge-back types get null. Otherwise the virtual NewSyncSourceProvider builds
            // the provider.
            if (!SupportsMergeBack)
            {
                return null;
            }
            return NewSyncSourceProvider();
        }

        /// <summary>
        /// Gets the schema.
        /// </summary>
        /// <returns></returns>
        public virtual FeatureSchemaCollection GetSchemaList()
        {
            // Null when no ConnectionInfo is set. Callers that enumerate the result, such as
            // LoadProfile, need ConnectionInfo present.
            if (ConnectionInfo == null)
            {
                return null;
            }
            return ConnectionInfo.SchemaList;
        }
        /// <summary>
        /// Lock this instance.
        /// </summary>
        /// <returns></returns>
        public int Lock()
        {
            // Increments with no upper bound and returns the new count.
            _lockCount++;
            return _lockCount;
        }

        /// <summary>
        /// Unlock this instance.
        /// </summary>
        /// <returns></returns>
        public int Unlock()
        {
            // The count never drops below zero. Unlocking at zero still reaches the disposal
            // below.
            if (_lockCount > 0)
            {
                _lockCount--;
            }
            if (_lockCount == 0)
            {
                // For example, Lock, Lock gives 2, Unlock gives 1, and a further Unlock gives 0
                // and disposes the source. Dispose checks the count again before releasing
                // anything.
                Dispose();
            }
            return _lockCount;
        }

        private int _lockCount = 0;

        /// <summary>
        /// Locks the count.
        /// </summary>
        /// <returns></returns>
        public int LockCount()
        {
            return _lockCount;
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>
        /// A new object that is a copy of this instance.
        /// </returns>
        public virtual object Clone()
        {
            // The base implementation throws NotImplementedException, so a derived source that is
            // cloned must override it.
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// Collects the distinct values of one attribute across a feature class as long, double or
        /// string, according to type. A distinct select is used when the provider supports it, with
        /// duplicates also removed in memory. Nulls, NaN and empty strings are skipped, and other
        /// data types yield nothing. Any failure is logged, and the values gathered so far are
        /// returned.
        /// </summary>
        public IEnumerable GetAttributeValues(string featureClassName, string attributeName, DataType type)
        {
            List<object> lst = new List<object>();
            IReader reader = null;

            try
            {
                // If no connection is available, the exception that follows is caught below and
                // logged.
                IConnection conn = CreateOpenSourceConnection();
                Boolean bDisticntSupported = conn.CommandCapabilities
                                                 .SupportsSelectDistinct();
                // Without distinct support every row is read, and lst.Contains removes duplicates,
                // which costs a linear scan per row.
                if (bDisticntSupported)
                {
                    ISelectAggregates select =
                        conn.CreateCommand(CommandType.CommandType_SelectAggregates) as ISelectAggregates;
                    select.Distinct = true;
                    select.SetFeatureClassName(featureClassName);
                    select.PropertyNames.Add(new Identifier(attributeName));
                    reader = select.Execute();
                }
                else
                {
                    ISelect select = conn.CreateCommand(CommandType.CommandType_Select) as ISelect;
                    select.SetFeatureClassName(featureClassName);
                    select.PropertyNames.Add(new Identifier(attributeName));
                    reader = select.Execute();
                }

                // Reads until the reader is exhausted. A null reader simply yields an empty list.
                while (reader != null && reader.ReadNext())
                {
                    // Int16, Int32 and Int64 values are all stored as long, so equal numbers of
                    // different widths deduplicate. long.MinValue serves as the null marker, so a
                    // stored value equal to it is dropped as well.
                    if (type == DataType.DataType_Int16 || type == DataType.DataType_Int32 || type == DataType.DataType_Int64)
                    {
                        long iValue = GetInteger(reader, attributeName, type);
                        if (iValue != long.MinValue && !lst.Contains(iValue))
                        {
                            lst.Add(iValue);
                        }
                    }
                    else if (type == DataType.DataType_Decimal || type == DataType.DataType_Double || type == DataType.DataType_Single)
                    {
                        // Single values are widened to double, and NaN is treated as missing.
                        double decimalValue = this.GetDecimal(reader, attributeName, type);
                        if (!Double.IsNaN(decimalValue) && !lst.Contains(decimalValue))
                        {
                            lst.Add(decimalValue);
                        }
                    }
                    else if (type == DataType.DataType_String)
                    {
                        // Empty strings are dropped together with nulls.
                        string val = GetString(reader, attributeName);
                        if (!String.IsNullOrEmpty(val) && !lst.Contains(val))
                        {
                            lst.Add(val);
                        }
                    }
                }
            }
            catch
            {
                // Errors are swallowed. The log message is written only when a Manager is set.
                if (Manager != null)
                {
                    Manager.Logger.LogError(string.Format("Can't get value from {0}:{1}", featureClassName, attributeName));
                }
            }
            finally
            {
                // The reader is closed and disposed on every path, including after an exception.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
            }
            return lst;
        }

        /// <summary>
        /// Gets the sample attribute value.
        /// </summary>
        /// <param name="featureClassName">Name of the feature class.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <returns></returns>
        public object GetSampleAttributeValue(string featureClassName, string propName)
        {
            // Returns one non-null value of the property for preview, or null when there is none,
            // the provider is WFS, or an error occurs. For geometry properties only the geometry
            // type word is returned.
            IFeatureReader reader = null;
            try
            {
                IConnection conn = CreateOpenSourceConnection();
                //for WFS,skip
                if (conn.ConnectionInfo.ProviderName.Contains("WFS"))
                {
                    // The provider check is an ordinal, case-sensitive substring test, so only
                    // names containing "WFS" in capitals are skipped.
                    return null;
                }
                ISelect cmd = conn.CreateCommand(CommandType.CommandType_Select) as ISelect;
                cmd.SetFeatureClassName(featureClassName);
                cmd.PropertyNames.Add(new Identifier(propName));

                // The filter NOT (prop IS NULL) ensures the first row read carries a value.
                cmd.Filter = new UnaryLogicalOperator(new NullCondition(new Identifier(propName)), UnaryLogicalOperations.UnaryLogicalOperations_Not);

                // Impose a limit on the number of records for performance
                // purposes. Otherwise, a huge dataset will take too long
                // to read completely.
                cmd.FetchSize = 1;

                //Now execute the select command and return the reader
                reader = cmd.Execute();

                if (reader != null)
                {
                    // The reader's first class property is the single selected one. Its name, not
                    // propName, is used for the typed reads below.
                    PropertyDefinition propDef = reader.GetClassDefinition().Properties[0];
                    object value = null;
                    string readerPropName = propDef.Name;

                    // Only the first row is read.
                    if (reader.ReadNext())
                    {
                        if (propDef.PropertyType == PropertyType.PropertyType_DataProperty)
                        {
                            DataPropertyDefinition dataPropDef = propDef as DataPropertyDefinition;
                            if (dataPropDef != null)
                            {
                                DataType t = dataPropDef.DataType;
                                if (t == DataType.DataType_Int16 || t == DataType.DataType_Int32 || t == DataType.DataType_Int64)
                                {
                                    // The same long.MinValue and NaN markers as in
                                    // GetAttributeValues stand for null.
                                    long iValue = GetInteger(reader, readerPropName, t);
                                    if (iValue != long.MinValue)
                                    {
                                        value = iValue;
                                    }
                                }
                                else if (t == DataType.DataType_Decimal || t == DataType.DataType_Double || t == DataType.DataType_Single)
                                {
                                    double decimalValue = this.GetDecimal(reader, readerPropName, t);
                                    if (!Double.IsNaN(decimalValue))
                                    {
                                        value = decimalValue;
                                    }
                                }
                                else if (t == DataType.DataType_String)
                                {
                                    string val = GetString(reader, readerPropName);
                                    if (!String.IsNullOrEmpty(val))
                                    {
                                        value = val;
                                    }
                                }
                            }
                        }
                        else if (propDef.PropertyType == PropertyType.PropertyType_GeometricProperty)
                        {
                            //get geomtric wkt
                            byte[] wkb = reader.GetGeometry(readerPropName);
                            // The FGF bytes are decoded, and the first space-separated token of
                            // the geometry's WKT text is kept. For example, "POINT (1 2)" gives
                            // "POINT".
                            FgfGeometryFactory gf = new FgfGeometryFactory();
                            using (IGeometry geom = gf.CreateGeometryFromFgf(wkb))
                            {
                                value = geom.Text.Split(' ')[0];
                            }
                        }
                    }

                    // Null when no row came back or the property type is not handled.
                    return value;
                }
            }
            catch
            {
                if (Manager != null)
                {
                    Manager.Logger.LogError(string.Format("Can't get values from {0}", featureClassName));
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
            }
            // Reached when the reader was null or an exception was caught.
            return null;
        }

        #region private help functions
        /// <summary>
        /// Gets the file path from connection string.
        /// </summary>
        /// <param name="connStr">The conn STR.</param>
        /// <returns></returns>
        public static string GetFilePathFromConnectionString(string connStr)
        {
            // Returns a file path taken from a "key=value;key=value" connection string, or empty.
            // The first key named File, DefaultFileLocation or DBQ, ignoring case, decides the
            // result.
            if (string.IsNullOrEmpty(connStr)) return string.Empty;
            string[] keyValuePairs = connStr.Split(';');
            foreach (string keyValue in keyValuePairs)
            {
                // Pieces with no '=' or more than one are skipped. Nothing is trimmed, so "File =
                // data.sdf" does not match the key "File".
                string[] kvp = keyValue.Split('=');
                if (kvp.Length == 2)
                {
                    if (kvp[0].Equals("File", StringComparison.InvariantCultureIgnoreCase) || kvp[0].Equals("DefaultFileLocation", StringComparison.InvariantCultureIgnoreCase) || kvp[0].Equals("DBQ", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string filePath = kvp[1];
                        // File.Exists is false for directories and missing files, so a folder
                        // location also yields empty rather than the next matching key.
                        if (false == File.Exists(filePath))
                        {
                            return string.Empty;
                        }
                        return filePath;
                    }
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// Determines whether [is field valid] [the specified reader].
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="name">The name.</param>
        /// <returns>
        ///   <c>true</c> if [is field valid] [the specified reader]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsFieldValid(IReader reader, string name)
        {
            // The name must be non-blank, and the reader is only asked about null after that check
            // passes.
            return !string.IsNullOrWhiteSpace(name) && !reader.IsNull(name);
        }

        /// <summary>
        /// Gets the string.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private string GetString(IReader reader, string name)
        {
            // Null covers both a blank name and a null field.
            if (!IsFieldValid(reader, name))
            {
                return null;
            }
            return reader.GetString(name);
        }

        /// <summary>
        /// Gets the decimal.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private double GetDecimal(IReader reader, string name, DataType type)
        {
            if (!IsFieldValid(reader, name))
            {
                return Double.NaN;
            }
            switch (type)
            {
                case DataType.DataType_Decimal:
                case DataType.DataType_Double:
                    // Decimal values are read through GetDouble and returned as double.
                    return reader.GetDouble(name);
                case DataType.DataType_Single:
                    return reader.GetSingle(name);
                default:
                    // Types other than these throw. In the callers in this class the exception
                    // falls into their catch blocks.
                    throw new NotImplementedException(Resources.UnknownDecimalType);
            }
        }

        /// <summary>
        /// Gets the integer.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private long GetInteger(IReader reader, string name, DataType type)
        {
            if (!IsFieldValid(reader, name))
            {
                // long.MinValue marks a missing value for the callers, which test for exactly this
                // value.
                return Int64.MinValue;
            }
            switch (type)
            {
                case DataType.DataType_Int16:
                    return reader.GetInt16(name);
                case DataType.DataType_Int32:
                    return reader.GetInt32(name);
                case DataType.DataType_Int64:
                    return reader.GetInt64(name);
                default:
                    throw new NotImplementedException(Resources.UnknownIntegerType);
            }
        }
        #endregion

        #region MergeBack Utility Functions

        /// <summary>
        /// Generates the reverse mapping.
        /// </summary>
        /// <param name="schemaMapping">The schema mapping.</param>
        /// <returns></returns>
        private MappingSchema GenerateReverseMapping(MappingSchema schemaMapping)
        {
            // Returns null, meaning no reverse mapping, when the forward mapping, its source
            // schema name, the schema list, or that schema on the connection is missing.
            if (schemaMapping == null) { return null; }
            if (string.IsNullOrEmpty(schemaMapping.SourceSchemaName)) { return null; }

            FeatureSchemaCollection srcFeatSchema = GetSchemaList();
            if (srcFeatSchema == null) { return null; }

            if (!srcFeatSchema.Contains(schemaMapping.SourceSchemaName)) { return null; }
            FeatureSchema srcFeatSchemaDef = srcFeatSchema[schemaMapping.SourceSchemaName];

            MappingSchema reverseMappingSchema = new MappingSchema();

            // Direction is reversed, therefore swap target and source schema
            if (string.IsNullOrEmpty(schemaMapping.TargetSchemaName))
            {
                // With no forward target schema, the reverse source falls back to the forward
                // source schema name.
                reverseMappingSchema.SourceSchemaName = schemaMapping.SourceSchemaName;
            }
            else
            {
                reverseMappingSchema.SourceSchemaName = schemaMapping.TargetSchemaName;
            }
            reverseMappingSchema.TargetSchemaName = schemaMapping.SourceSchemaName;

            foreach (MappingClass classMapping in schemaMapping.MappingClasses)
            {
                string srcClassName;
                if (string.IsNullOrEmpty(classMapping.TargetClassName))
                {
                    // The reverse source class falls back to the forward source class when the
                    // forward target class name is empty.
                    srcClassName = classMapping.SourceClassName;
                }
                else
                {
                    srcClassName = classMapping.TargetClassName;
                }

                // Forward classes whose source class is not in the connection's schema are skipped
                // without notice.
                if (srcFeatSchemaDef.Classes.Contains(classMapping.SourceClassName))
                {
                    ClassDefinition srcClassDef = srcFeatSchemaDef.Classes[classMapping.SourceClassName];
                    MappingClass reverseClassMapping = new MappingClass();

                    // Direction is inverted, therefore swap target and source class
                    reverseClassMapping.SourceClassName = srcClassName;
                    reverseClassMapping.TargetClassName = classMapping.SourceClassName;
                    // The reverse class uses the forward mapping's ReverseFilter as its filter.
                    reverseClassMapping.Filter = classMapping.ReverseFilter;

                    ReverseMapProperties(classMapping, reverseClassMapping, srcClassDef);

                    // A reverse class is kept if some properties reversed, or if the forward class
                    // had no properties at all. It is dropped when every property was rejected.
                    if (reverseClassMapping.MappingProperties.Count > 0 || classMapping.MappingProperties.Count == 0)
                    {
                        reverseMappingSchema.MappingClasses.Add(reverseClassMapping);
                    }
                }
            }
            // Forward classes with none reversible give null instead of an empty reverse schema.
            if (reverseMappingSchema.MappingClasses.Count == 0 && schemaMapping.MappingClasses.Count > 0)
            {
                return null;
            }

            return reverseMappingSchema;
        }

        /// <summary>
        /// Reverses the map properties.
        /// </summary>
        /// <param name="classMapping">The class mapping.</param>
        /// <param name="reverseClassMapping">The reverse class mapping.</param>
        /// <param name="srcClassDef">The SRC class def.</param>
        private void ReverseMapProperties(MappingClass classMapping, MappingClass reverseClassMapping,
                                              ClassDefinition srcClassDef)
        {
            // These parallel lists are indexed by forward property position. The first loop fills
            // them and the second loop reads them back.
            List<string> targetPropNames = new List<string>();
            List<Identifier> exprIdents = new List<Identifier>();
            List<DataValue> exprValues = new List<DataValue>();
            List<BinaryOperations> exprOperators = new List<BinaryOperations>();
            List<RangeTableUtil> rangeTables = new List<RangeTableUtil>();

            //at first , init 
            for (int i = 0; i < classMapping.MappingProperties.Count; i++)
            {
                MappingProperty mappingProperty = classMapping.MappingProperties[i];

                Identifier exprIdent = null;
                DataValue exprValue = null;
                BinaryOperations exprOperator = BinaryOperations.BinaryOperations_Add;
                RangeTableUtil rangeTable = null;

                string targetPropertyName = null;
                // A forward property with only a source-side expression: a binary expression is
                // parsed and its identifier becomes the write-back column; any other is tried as a
                // range table, whose property name becomes it. If parsing fails the name stays
                // null, and the property is dropped when no source property is found for it.
                if (mappingProperty.Expression is BinaryExpression && mappingProperty.TargetExpression == null)
                {
                    // For example, a forward expression "Len * 2" with no target expression gives
                    // identifier Len, operator Multiply and value 2, and Len becomes the reverse
                    // target property.
                    ParseBinaryExpression((BinaryExpression)mappingProperty.Expression, out exprIdent, out exprOperator, out exprValue);
                    targetPropertyName = exprIdent == null ? null : exprIdent.Text;
                }
                else if (mappingProperty.Expression != null && mappingProperty.TargetExpression == null)
                {
                    rangeTable = ParseRangeTable(mappingProperty.Expression);
                    if (rangeTable != null)
                    {
                        targetPropertyName = rangeTable.PropertyName;
                    }
                }
                else
                {
                    // A plain property, or one with a target-side expression, writes back to the
                    // forward source property.
                    targetPropertyName = mappingProperty.SourcePropertyName;
                }

                targetPropNames.Add(targetPropertyName);
                exprIdents.Add(exprIdent);
                exprValues.Add(exprValue);
                exprOperators.Add(exprOperator);
                rangeTables.Add(rangeTable);
            }

            for (int i = 0; i < classMapping.MappingProperties.Count; i++)
            {
                MappingProperty mappingProperty = classMapping.MappingProperties[i];

                string targetPropertyName = targetPropNames[i];
                Identifier exprIdent = exprIdents[i];
                DataValue exprValue = exprValues[i];
                BinaryOperations exprOperator = exprOperators[i];
                RangeTableUtil rangeTable = rangeTables[i];

                // The write-back column is looked up in the source class. When it is not found,
                // the property produces no reverse mapping.
                PropertyDefinition srcPropDef = FdoUtility.GetClassProperty(srcClassDef, targetPropertyName);
                // Reverse data is read from the forward target column, falling back to the forward
                // source name when the target name is empty.
                string srcPropName = string.IsNullOrEmpty(mappingProperty.TargetPropertyName)?mappingProperty.SourcePropertyName:mappingProperty.TargetPropertyName;
                if (srcPropDef != null)
                {
                    // Property name is not invalid. Next, check if property is eligible for mapping.
                    bool isEligibleForMapping = false; // By default, assume that it's not eligible for mapping

                    // A target-side expression makes the property eligible regardless of the
                    // system and read-only checks below.
                    if (mappingProperty.TargetExpression!=null)
                    {
                        isEligibleForMapping = true;
                    }
                    else if (!srcPropDef.IsSystem)
                    {
                        // All properties not marked as 'System' are eligible
                        switch (srcPropDef.PropertyType)
                        {
                            case PropertyType.PropertyType_DataProperty:
                                DataPropertyDefinition dataPropDef = srcPropDef as DataPropertyDefinition;
                                if (!dataPropDef.IsAutoGenerated && !dataPropDef.ReadOnly)
                                {
                                    isEligibleForMapping = true;
                                }

                                break;
                            case PropertyType.PropertyType_GeometricProperty:
                                GeometricPropertyDefinition geomPropDef = srcPropDef as GeometricPropertyDefinition;
                                if (!geomPropDef.ReadOnly)
                                {
                                    isEligibleForMapping = true;
                                }

                                break;
                            case PropertyType.PropertyType_AssociationProperty:
                                AssociationPropertyDefinition assocPropDef = srcPropDef as AssociationPropertyDefinition;
                                if (!assocPropDef.IsReadOnly)
                                {
                                    isEligibleForMapping = true;
                                }

                                break;
                            case PropertyType.PropertyType_ObjectProperty:
                                // Non-system object properties are always eligible.
                                isEligibleForMapping = true;
                                break;
                            default:
                                break;
                        }
                    }

                    if (isEligibleForMapping)
                    {
                        MappingProperty reverseProperty = new MappingProperty();
                        // The reverse mapping writes into the forward side's source column.
                        reverseProperty.TargetPropertyName = targetPropertyName;
                        bool valid = false;
                        if (mappingProperty.TargetExpression!=null)
                        {
                            reverseProperty.Expression = mappingProperty.TargetExpression;
                            // Here the source property is the forward TargetPropertyName as is,
                            // without the fallback used for srcPropName.
                            reverseProperty.SourcePropertyName = mappingProperty.TargetPropertyName;
                            valid = true;
                        }
                        else
                        //determine source property or expression
                            if (exprIdent != null)
                        {
                            // A binary expression between SRS property and literal value
                            reverseProperty.Expression = ReverseBinaryExpression(srcPropName, exprOperator, exprValue);
                            // For example, forward "Len * 2" becomes srcPropName / 2. The result
                            // is null when the operator cannot be inverted, and then the property
                            // is dropped.
                            valid = reverseProperty.Expression != null;
                        }
                        else if (rangeTable != null)
                        {
                            //Is range table
                            reverseProperty.Expression = ReverseRangeTable(rangeTable, srcPropName);
                            // The result is null when every mapped value was ambiguous, and then
                            // the property is dropped.
                            valid = reverseProperty.Expression != null;
                        }
                        else
                        {
                            reverseProperty.SourcePropertyName = srcPropName;
                            // Plain column-to-column mapping, reversed.
                            valid = true;
                        }

                        if (valid)
                        {
                            // Units are swapped together with the direction.
                            reverseProperty.SourceUnits = mappingProperty.TargetUnits;
                            reverseProperty.TargetUnits = mappingProperty.SourceUnits;

                            reverseClassMapping.MappingProperties.Add(reverseProperty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses the binary expression.
        /// </summary>
        /// <param name="binaryExpression">The binary expression.</param>
        /// <param name="exprIdent">The expr ident.</param>
        /// <param name="exprOperator">The expr operator.</param>
        /// <param name="exprValue">The expr value.</param>
        private void ParseBinaryExpression(BinaryExpression binaryExpression, out Identifier exprIdent, out BinaryOperations exprOperator, out DataValue exprValue)
        {
            exprIdent = null;
            exprValue = null;
            // The outputs keep the operator but not which operand sat on which side.
            // ReverseBinaryExpression always puts the identifier on the left.
            exprOperator = binaryExpression.Operation;
            List<Expression> binaryTerms = new List<Expression>();
            binaryTerms.Add(binaryExpression.LeftExpression);
            binaryTerms.Add(binaryExpression.RightExpression);

            exprIdent = this.GetSubExpression<Identifier>(binaryTerms);
            // Identifiers containing '.' or ':', or of any type derived from Identifier, are
            // rejected and leave exprIdent null.
            if (exprIdent != null && (exprIdent.Text.Contains(".") || exprIdent.Text.Contains(":")
                    || exprIdent.GetType().FullName != "OSGeo.FDO.Expression.Identifier"))
            { exprIdent = null; }

            exprValue = this.GetSubExpression<DataValue>(binaryTerms);
            // Only numeric literals are accepted. Any other literal clears both the value and the
            // identifier, so the property gets no write-back name.
            if (exprValue != null && !(exprValue.DataType == DataType.DataType_Byte ||
                    exprValue.DataType == DataType.DataType_Int16 ||
                    exprValue.DataType == DataType.DataType_Int32 ||
                    exprValue.DataType == DataType.DataType_Int64 ||
                    exprValue.DataType == DataType.DataType_Single ||
                    exprValue.DataType == DataType.DataType_Double ||
                    exprValue.DataType == DataType.DataType_Decimal))
            { 
                exprValue = null;    
                exprIdent = null;
            }
        }

        /// <summary>
        /// Parses the range table.
        /// </summary>
        /// <param name="expr">The expr.</param>
        /// <returns></returns>
        private RangeTableUtil ParseRangeTable(Expression expr)
        {
            // The expression's text is parsed as a range table. A parse exception or an empty
            // property name gives null.
            RangeTableUtil rangeTable = new RangeTableUtil();
            try
            {
                rangeTable.ReadExpression(expr.ToString());
            }
            catch
            {
                rangeTable = null;
            }
            if (rangeTable != null)
            {
                if (string.IsNullOrEmpty(rangeTable.PropertyName))
                {
                    rangeTable = null;
                }
            }

            return rangeTable;
        }

        /// <summary>
        /// Reverses the binary expression.
        /// </summary>
        /// <param name="targetPropertyName">Name of the target property.</param>
        /// <param name="exprOperator">The expr operator.</param>
        /// <param name="exprValue">The expr value.</param>
        /// <returns></returns>
        private Expression ReverseBinaryExpression(string targetPropertyName, BinaryOperations exprOperator, DataValue exprValue)
        {
            BinaryExpression reverseExpr = null;

            BinaryOperations reverseOperator = BinaryOperations.BinaryOperations_Add;
            Identifier reverseIdent = new Identifier(targetPropertyName);

            switch (exprOperator)
            {
                case BinaryOperations.BinaryOperations_Add:
                    // Add and Subtract invert each other, so forward "Len + 5" becomes "<column> -
                    // 5".
                    reverseOperator = BinaryOperations.BinaryOperations_Subtract;
                    break;
                case BinaryOperations.BinaryOperations_Subtract:
                    reverseOperator = BinaryOperations.BinaryOperations_Add;
                    break;
                case BinaryOperations.BinaryOperations_Multiply:
                    reverseOperator = BinaryOperations.BinaryOperations_Divide;
                    // The literal is converted to a double to test it. A multiplier whose
                    // magnitude is below 1e-100 cannot be divided out, so no reverse expression is
                    // built.
                    DoubleValue diviser = new DoubleValue(exprValue, true, true, false);
                    if (diviser == null || diviser.IsNull() || System.Math.Abs(diviser.Double) < 1e-100)
                    {
                        reverseIdent = null;                      
                    }
                    break;
                case BinaryOperations.BinaryOperations_Divide:
                    // Division is undone by multiplying by the same literal.
                    reverseOperator = BinaryOperations.BinaryOperations_Multiply;
                    break;
                default:
                    // Other operators have no inverse here, and the property is dropped.
                    reverseIdent = null;
                    break;
            }

            // A null or null-valued literal also produces no expression.
            if (reverseIdent != null && exprValue !=null && !exprValue.IsNull())
            {
                reverseExpr = new BinaryExpression(reverseIdent, reverseOperator, exprValue);
            }

            return reverseExpr;
        }

        /// <summary>
        /// Reverses the range table.
        /// </summary>
        /// <param name="rangeTable">The range table.</param>
        /// <param name="targetPropertyName">Name of the target property.</param>
        /// <returns></returns>
        private Expression ReverseRangeTable(RangeTableUtil rangeTable, string targetPropertyName)
        {
            // Inverts a range table's value mapping. A target value produced by more than one
            // entry, or equal to the default target, is ambiguous and left out. For example, with
            // 1→"A", 2→"A", 3→"B" and default "C", only "B"→3 survives.
            Expression reverseExpr = null;
            RangeTableUtil reverseRangeTable = null;

            HashSet<string> targetValueSet = new HashSet<string>();
            HashSet<string> ambiguousValueSet = new HashSet<string>();

            if (rangeTable.DefaultTargetValue != null)
            {
                targetValueSet.Add(rangeTable.DefaultTargetValue.ToString());
            }

            foreach (DataPair pair in rangeTable.ValueMapping)
            {
                // Targets are compared by their string form, and a null target counts as "".
                string targetValue = (pair.Target == null) ? "" : pair.Target.ToString();
                if (targetValueSet.Contains(targetValue))
                {
                    if (!ambiguousValueSet.Contains(targetValue))
                    {
                        ambiguousValueSet.Add(targetValue);
                    }
                }
                else
                {
                    targetValueSet.Add(targetValue);
                }
            }

            reverseRangeTable = new RangeTableUtil();
            reverseRangeTable.PropertyName = targetPropertyName;
            // The numeric flags swap along with the direction. The default target is not mapped
            // back.
            reverseRangeTable.SourceIsDigital = rangeTable.TargetIsDigital;
            reverseRangeTable.TargetIsDigital = rangeTable.SourceIsDigital;

            foreach (DataPair pair in rangeTable.ValueMapping)
            {
                string targetValue = (pair.Target == null) ? "" : pair.Target.ToString();
                if (!ambiguousValueSet.Contains(targetValue))
                {
                    reverseRangeTable.ValueMapping.Add(new DataPair { Source = pair.Target, Target = pair.Source });
                }
            }

            // With no unambiguous pairs the result is null, and the caller drops the property.
            if (reverseRangeTable.ValueMapping.Count > 0)
            {
                string rangeTableString = reverseRangeTable.WriteExpression();
                if (!string.IsNullOrEmpty(rangeTableString))
                {
                    // The reversed table is written to text and parsed back into an FDO
                    // expression.
                    reverseExpr = Expression.Parse(rangeTableString);
                }
            }

            return reverseExpr;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases resources used by this Source.
        /// </summary>
        public void Dispose()
        {
            // Does nothing while locks are held, and the finalizer is then not suppressed. Unlock
            // calls this when the count reaches zero.
            if (LockCount() == 0)
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Disposes resources that are no longer needed.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Managed cleanup clears ConnectionInfo's cache, so ConnectionInfo must be set
                // when disposing with a zero count.
                ConnectionInfo.ClearCache();
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="AddDataSourceBase"/> class.
        /// </summary>
        ~AddDataSourceBase()
        {
            // Passes false, so the finalizer never touches ConnectionInfo.
            Dispose(false);
        }

        #endregion

        #region Create ISyncSourceProvider
        /// <summary>
        /// News the sync source provider.
        /// </summary>
        /// <returns></returns>
        protected virtual ISyncSourceProvider NewSyncSourceProvider()
        {
            // Wraps the source connection in a sync provider. Derived sources can override this to
            // supply their own provider.
            return SyncIMSourceProvider.CreateSyncProvider(CreateOpenSourceConnection());
        }
        #endregion
    }
}
