/*
 * Exposes an open Topobase connection as an add-data source backed by an FDO connection from the
 * modeling service. Both constructors end in Initialize, which stores the connection strings, sets
 * TBConnection and then creates and caches that FDO connection; every later use of _fdoConnection
 * depends on it having run. GetSchemaList describes the schema once through that connection, drops
 * the classes HiddenFeatureClassNames selects from IndustryModelSchema, and refreshes the
 * remaining class descriptions. The hidden list, the schema list and the FDO connection are all
 * computed lazily and cached. Dispose closes the Topobase connection and unregisters, closes and
 * disposes the FDO connection.
 */
using System;
using System.Collections.Generic;
using Autodesk.Gis.Map.Platform.ModelingService;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Data.Provider.FDO.FeatureServiceWrapper;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.ModelEnabling;
using Autodesk.Map.IM.Sys;
using OGFdoCommands = global::OSGeo.FDO.Commands;
using OGFdoConnections = global::OSGeo.FDO.Connections;
using OGFdoSchema = global::OSGeo.FDO.Schema;
using JetBrains.Annotations;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// Add data from a Topobase Data Provider
    /// </summary>
    [SupportsMergeback(true)]
    public class TopobaseSource : AddDataSourceBase
    {
        /// <summary>
        /// System JOB ID attribute name
        /// </summary>
        public const string JOBIDNAME = "JobId";

        /// <summary>
        /// Connection Type attribute name
        /// </summary>
        public const string CONNECTIONTYPENAME = "ConnectionType";

        /// <summary>
        /// Connection String attribute name
        /// </summary>
        public const string CONNECTIONSTRINGNAME = "ConnectionString";

        /// <summary>
        /// EnterpriseUser attribute name
        /// </summary>
        public const string ENTERPRISEUSERNAME = "EnterpriseName";

        /// <summary>
        /// IndustryModel attribute name
        /// </summary>
        public const string INDUSTRYMODELNAME = "IndustryModelName";

        /// <summary>
        /// Connection Information
        /// </summary>
        FdoConnectionInfo _connectionInfo;

        /// <summary>
        /// Description
        /// </summary>
        string _description;

        /// <summary>
        /// FDO schema collection
        /// </summary>
        OGFdoSchema.FeatureSchemaCollection _schemaList;

        /// <summary>
        /// Topobase FDO Connection
        /// </summary>
        OGFdoConnections.IConnection _fdoConnection;

        /// <summary>
        /// Hidden feature class names of the source
        /// </summary>
        List<string> _hiddenFeatureClassNames;

        /// <summary>
        /// Initializes a new instance of the <see cref="TopobaseSource"/> class.
        /// </summary>
        /// <param name="tbConnection">The tb connection.</param>
        public TopobaseSource([NotNull] TBConnection tbConnection)
        {
            // 1. parameter checking
            if (tbConnection == null)
            {
                // The checks run in order (null, not open, missing identifier) because Initialize
                // reads Identifier and builds an FDO connection from the open connection.
                throw new ArgumentNullException(nameof(tbConnection));
            }

            if (!tbConnection.IsOpen)
            {
                throw new ArgumentException("Connection must be opened at this point", nameof(tbConnection));
            }

            if (tbConnection.Identifier == null)
            {
                throw new ArgumentNullException("tbConnection.Identifier");
            }

            // From here on, the source holds the connection, and Dispose closes it through
            // CloseTBConnection.
            this.Initialize(tbConnection);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TopobaseSource"/> class.
        /// </summary>
        /// <param name="profileSchema">Profile</param>
        public TopobaseSource(AddDataProfileSchema profileSchema)
        {
            // A profile must name a provider, and only names starting with OSGeo.SQLite, ignoring
            // case, are accepted. Anything else throws AddDataException before any connection is
            // created.
            if (profileSchema.ProviderName != null)
            {
                if (profileSchema.ProviderName.StartsWith("OSGeo.SQLite", StringComparison.InvariantCultureIgnoreCase))
                {
                    var identifier = ConnectionIdentifier.Create("SQLite") as ConnectionIdentifier.SQLite;
                    // A fresh SQLite connection string is composed from the file path taken from
                    // the profile, so a path p gives "Data Source=p;Version=3".
                    string filePath = GetFilePathFromConnectionString(profileSchema.SafeConnectionString);
                    identifier.FullConnectionString = string.Format("Data Source={0};Version=3", filePath);
                    TBConnection tbConnection = new TBConnection(identifier, false, LocalSysConnectionManager.Instance.LocalSysConnection);
                    // This constructor opens the connection itself to meet the same
                    // open-connection precondition that the other constructor checks.
                    tbConnection.Open();
                    this.Initialize(tbConnection);
                }
                else
                {
                    throw new AddDataException(String.Format(Resources.TopobaseProviderNotSQLite, profileSchema.ProviderName));
                }
            }
            else
            {
                throw new AddDataException(String.Format(Resources.TopobaseProviderMissing));
            }

            // The profile is loaded only after Initialize, so the connection info and FDO
            // connection already exist when it is applied.
            LoadProfile(profileSchema, false);
        }

        /// <inheritdoc />
        [NotNull]
        public override FdoConnectionInfo ConnectionInfo
        {
            get
            {
                return this._connectionInfo;
            }

            set
            {
                // Null is rejected, so once Initialize has run the getter never returns null.
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                this._connectionInfo = value;
            }
        }

        /// <inheritdoc />
        [NotNull]
        public override string Description
        {
            get
            {
                return this._description;
            }
            set
            {
                // Null or empty values throw; Initialize assigns ShortConnectionString here, so an
                // empty short string aborts construction.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException(nameof(value));
                }

                this._description = value;
            }
        }

        /// <inheritdoc/>
        public override IEnumerable<string> UtilityAttributeFeatureClassNames
        {
            get
            {
                // Null once CloseTBConnection or Dispose has cleared the connection.
                if (this.TBConnection == null)
                {
                    return null;
                }

                // return a non-null value as connected to the database
                return UtilityFeatureClassUtil.GetUtlityFeatureClassNames(this.TBConnection, true);
            }
        }

        /// <inheritdoc />
        public override IEnumerable<string> UtilityGeometryFeatureClassNames
        {
            get
            {
                // Same as the attribute names, with false passed to select the other list.
                if (this.TBConnection == null)
                {
                    return null;
                }

                // return a non-null value as connected to the database
                return UtilityFeatureClassUtil.GetUtlityFeatureClassNames(this.TBConnection, false);
            }
        }

        /// <inheritdoc />
        public override OGFdoSchema.FeatureSchemaCollection GetSchemaList()
        {
            // Computed once; with no TBConnection the field stays null and null is returned.
            if (this._schemaList == null && this.TBConnection != null)
            {
                // The placeholder is cached before the work below, so if describing the schema
                // throws, later calls return this empty collection instead of retrying.
                this._schemaList = new OGFdoSchema.FeatureSchemaCollection(null);

                OGFdoSchema.FeatureSchemaCollection fdoSchemas;

                // Reuses the cached FDO connection, creating it if needed; the describe command
                // runs on it and is disposed by the using block.
                var fdoConnection = this.CreateOpenSourceConnection();
                using (var describeSchemaCmd = (OGFdoCommands.Schema.IDescribeSchema)fdoConnection.CreateCommand(OGFdoCommands.CommandType.CommandType_DescribeSchema))
                {
                    fdoSchemas = describeSchemaCmd.Execute();
                }

                // The cached FDO connection is cast to the modeling service's IConnection to reach
                // its own schema collection; the explicit cast throws if the connection is another
                // type.
                var modelingServiceConnection = (IConnection)this._fdoConnection;
                var modelingServiceSchema = modelingServiceConnection.SchemaCollection["IndustryModelSchema"];
                // Only IndustryModelSchema is filtered; any other schemas returned by
                // DescribeSchema pass through unchanged.
                var industryModelSchema = fdoSchemas["IndustryModelSchema"];
                // Hidden classes are collected and removed after the loop, because removing from
                // Classes while enumerating it would disturb the enumeration.
                List<OGFdoSchema.ClassDefinition> hiddenClassesToRemove = new List<OGFdoSchema.ClassDefinition>();
                foreach (OGFdoSchema.ClassDefinition item in industryModelSchema.Classes)
                {
                    // Names are compared exactly, case included, against the lazily built hidden
                    // list.
                    if (this.HiddenFeatureClassNames.Contains(item.Name))
                    {
                        hiddenClassesToRemove.Add(item);
                    }
                    else
                    {
                        // Each visible class gets its description updated from the matching
                        // modeling-service class and the Topobase connection.
                        var modelClass = modelingServiceSchema.ClassCollection.FindItem(item.Name);
                        TopobaseSchemaHelper.UpdateClassDescription(modelClass, item, this.TBConnection);
                    }
                }
                foreach(OGFdoSchema.ClassDefinition hiddenClass in hiddenClassesToRemove)
                {
                    industryModelSchema.Classes.Remove(hiddenClass);
                }
                // The filtered DescribeSchema result replaces the placeholder and is returned on
                // every later call.
                this._schemaList = fdoSchemas;
            }

            return this._schemaList;
        }

        /// <inheritdoc />
        public override OGFdoConnections.IConnection CreateOpenSourceConnection()
        {
            // Created only once; later calls return the same connection until Dispose clears it.
            if (this._fdoConnection == null)
            {
                // get feature source settings
                var fdoResId = FeatureServiceManagerFactory.Instance.CurrentFeatureService.GetTranslatedFeatureSourceIdentifer(this.TBConnection.FeatureSource);

                // get service
                var fdoService = Autodesk.Gis.Map.Platform.AcMapServiceFactory.GetService(global::OSGeo.MapGuide.MgServiceType.FeatureService) as Autodesk.Gis.Map.Platform.AcMapFeatureService;

                // The platform FDO connection is resolved from the translated
                // TBConnection.FeatureSource, so TBConnection must be set before this runs.
                var acFdoConn = fdoService.GetFdoConnection(fdoResId);
                // The modeling service keeps its own connections wrapping platform connections,
                // and an existing one is reused.
                this._fdoConnection = ClassFactory.GetModelingServiceInstance().FindConnection(acFdoConn);

                if (this._fdoConnection == null)
                {
                    // create and open fdo connection
                    var enabler = new ModelEnabler(this.TBConnection, acFdoConn);
                    // If none is registered yet, ModelEnabler initializes the modeling service for
                    // this connection and the lookup is repeated.
                    enabler.InitializeModelingService();
                    this._fdoConnection = ClassFactory.GetModelingServiceInstance().FindConnection(acFdoConn);
                }
            }

            return this._fdoConnection;
        }

        /// <inheritdoc />
        public override bool IsDuplicatable
        {
            get { return false; }
        }

        /// <inheritdoc />
        public override int GetExchangeOptions()
        {
            // A fixed value, not computed from the connection or profile.
            return 4640;
        }

        /// <inheritdoc />
        public override int GetMergeOptions()
        {
            // A fixed value, not computed from the connection or profile.
            return 4128;
        }

        /// <summary>
        /// method to get the attribute value domain of an attribute
        /// </summary>
        /// <param name="featClassName"></param>
        /// <param name="attrName"></param>
        /// <returns></returns>
        public Domain GetAttributeValueDomain(string featClassName, string attrName)
        {
            // Relies on CreateOpenSourceConnection having run, which Initialize ensures. The
            // requested name is first mapped back to its original property name through the
            // modeling-service class.
            var modelingServiceConnection = (IConnection)this._fdoConnection;
            var modelClass = modelingServiceConnection.SchemaCollection["IndustryModelSchema"].ClassCollection.FindItem(featClassName);
            var realAttrName = modelClass.GetOriginalPropertyName(attrName);
            // Only the part after the last dot is kept, so "a.b.c" becomes "c" before the Topobase
            // lookup.
            if (realAttrName.Contains("."))
            {
                realAttrName = realAttrName.Substring(realAttrName.LastIndexOf(".") + 1);
            }
            // Each missing piece (connection, class or attribute) yields null rather than an
            // exception.
            if (this.TBConnection == null)
            {
                return null;
            }

            if (!this.TBConnection.FeatureClasses.Contains(featClassName))
            {
                return null;
            }

            var featClass = this.TBConnection.FeatureClasses[featClassName];
            if (featClass == null)
            {
                return null;
            }

            if (!featClass.Attributes.Contains(realAttrName))
            {
                return null;
            }

            var attr = featClass.Attributes[realAttrName];
            if (attr == null)
            {
                return null;
            }

            // The domain comes from a parent relation whose parent column is exactly "ID" and
            // whose child side is this class and attribute. The first match wins, and no match
            // returns null.
            foreach (Relation rel in featClass.ParentRelations)
            {
                if (rel.ParentDomain!=null && rel.ParentColumnName == "ID" && rel.ChildTableName == featClass.Name && rel.ChildColumnName == attr.Name)
                {
                    return rel.ParentDomain;
                }
            }

            return null;
        }


        #region Properties
        /// <summary>
        /// Gets or sets storage Local connection.
        /// </summary>
        public TBConnection TBConnection { get; set; }

        /// <summary>
        /// Closes the TB connection.
        /// </summary>
        public void CloseTBConnection()
        {
            // Without a connection there is nothing to close.
            if (this.TBConnection == null)
            {
                return;
            }

            try
            {
                // Close is called only on an open connection.
                if (this.TBConnection.State == System.Data.ConnectionState.Open)
                {
                    this.TBConnection.Close();
                }
            }
            finally
            {
                // Cleared in finally so the reference is dropped even if Close throws. Later calls
                // then return at once, and the utility name properties return null.
                this.TBConnection = null;
            }
        }

        /// <summary>
        /// hidden feature candidates
        /// </summary>
        private List<string> HiddenFeatureClassNames
        {
            get
            {
                // Built on first use and cached. It needs TBConnection, which is dereferenced
                // below, and later changes to the connection are not picked up.
                if (_hiddenFeatureClassNames != null)
                {
                    return _hiddenFeatureClassNames;
                }

                List<string> topoFeatClassNames = new List<string>();
                if (this.TBConnection.Topologies != null)
                {
                    foreach (var topo in this.TBConnection.Topologies)
                    {
                        // Standard topologies are skipped; the support feature classes of every
                        // other topology are hidden.
                        if (topo.Type == TopologyType.Standard)
                        {
                            continue;
                        }

                        if (topo.SupportFeatureClasses != null)
                        {
                            foreach (var featClass in topo.SupportFeatureClasses)
                            {
                                if (!topoFeatClassNames.Contains(featClass.Name))
                                {
                                    topoFeatClassNames.Add(featClass.Name);
                                }
                            }
                        }
                    }
                }

                List<string> utilFeatClassNames = new List<string>();
                if (this.TBConnection.Utilities != null)
                {
                    foreach (var utility in this.TBConnection.Utilities)
                    {
                        // The point and line feature classes of each utility are hidden as well.
                        if (utility.PointFeatureClass != null && !utilFeatClassNames.Contains(utility.PointFeatureClass.Name))
                        {
                            utilFeatClassNames.Add(utility.PointFeatureClass.Name);
                        }

                        if (utility.LineFeatureClass != null && !utilFeatClassNames.Contains(utility.LineFeatureClass.Name))
                        {
                            utilFeatClassNames.Add(utility.LineFeatureClass.Name);
                        }
                    }
                }

                // A class is hidden if any rule below matches; each Contains check keeps the names
                // unique.
                this._hiddenFeatureClassNames = new List<string>();
                var featureClasses = this.TBConnection.FeatureClasses;
                foreach (var featClass in featureClasses)
                {
                    foreach (var prefixName in TopobaseSchemaHelper.HiddenClassPrefixNames)
                    {
                        // Prefixes and postfixes are compared ordinally and ignore case.
                        if (featClass.Name.StartsWith(prefixName, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!this._hiddenFeatureClassNames.Contains(featClass.Name))
                                this._hiddenFeatureClassNames.Add(featClass.Name);
                        }
                    }

                    foreach (var postfixName in TopobaseSchemaHelper.HiddenClassPostfixNames)
                    {
                        if (featClass.Name.EndsWith(postfixName, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!this._hiddenFeatureClassNames.Contains(featClass.Name))
                                this._hiddenFeatureClassNames.Add(featClass.Name);
                        }
                    }

                    // The relation class list is matched exactly, unlike the prefix and postfix
                    // rules.
                    if (TopobaseSchemaHelper.HiddenRelationClassNames.Contains(featClass.Name))
                    {
                        if (!this._hiddenFeatureClassNames.Contains(featClass.Name))
                            this._hiddenFeatureClassNames.Add(featClass.Name);
                    }

                    // The table conditions are those TBDataModel.TryAddFeatureClass uses to reject
                    // non-utility classes, plus membership in the topology and utility sets
                    // collected above.
                    if (featClass.TableDoesNotExist || featClass.IsModelFeatureClass || featClass.ReadOnly || !featClass.IsTable || topoFeatClassNames.Contains(featClass.Name) || utilFeatClassNames.Contains(featClass.Name))
                    {
                        if (!this._hiddenFeatureClassNames.Contains(featClass.Name))
                            this._hiddenFeatureClassNames.Add(featClass.Name);
                    }
                }

                return _hiddenFeatureClassNames;
            }
        }
        #endregion

        /// <summary>
        /// Initializes the specified tb connection.
        /// </summary>
        /// <param name="tbConnection">The tb connection.</param>
        protected void Initialize([NotNull] TBConnection tbConnection)
        {
            // 2. Save connection info
            var connectionInfo = new FdoConnectionInfo();
            // The full string becomes the FDO connection info, and the short one becomes the
            // description.
            connectionInfo.ConnectionString = tbConnection.Identifier.FullConnectionString;
            this.ConnectionInfo = connectionInfo;
            this.Description = tbConnection.Identifier.ShortConnectionString;

            // Save storage Local connection.
            this.TBConnection = tbConnection;
            // TBConnection is assigned on the line before because CreateOpenSourceConnection reads
            // its FeatureSource.
            this.ConnectionInfo.Connection = this.CreateOpenSourceConnection();
            // The provider name is copied from the FDO connection's own connection info.
            this.ConnectionInfo.ProviderName = this.ConnectionInfo.Connection.ConnectionInfo.ProviderName;

            try
            {
                // Failures while setting up coordinate systems are swallowed, so the source is
                // still created without them.
                this.InitializeCoordinateSystems();
            }
            catch (System.Exception)
            {
                // ignore error
            }
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Managed cleanup happens only when disposing; the base class runs in both cases.
            if (disposing)
            {
                // The Topobase connection is closed first.
                this.CloseTBConnection();
                if (this._fdoConnection != null)
                {
                    // The connection is removed from the modeling service, which is where
                    // CreateOpenSourceConnection looks it up with FindConnection.
                    if (this._fdoConnection is IConnection modelingServiceConnection)
                    {
                        ClassFactory.GetModelingServiceInstance().RemoveConnection(modelingServiceConnection);
                    }
                    // Close runs only if the connection is not already closed; it is then disposed
                    // and cleared, so a repeated Dispose skips this block.
                    if (this._fdoConnection.ConnectionState != OGFdoConnections.ConnectionState.ConnectionState_Closed)
                    {
                        this._fdoConnection.Close();
                    }

                    this._fdoConnection.Dispose();
                    this._fdoConnection = null;
                }
            }

            base.Dispose(disposing);
        }
    }
}
