using System;
using System.Text;
using System.Xml;

using Autodesk.Gis.Map.Platform;
using Autodesk.Gis.Map.Platform.SyncService;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Schema;
using Autodesk.Map.IM.CIP.Waypoints;
using Autodesk.Map.IM.Exchange.AddData;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Exchange.AddData.Context;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.ModelEnabling;

using OSGeo.MapGuide;
using OSGeo.FDO;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// FdoFeatureSource is a data source backed by an FDO source.
    /// It inherits the FDO style common properties from AddDataSourceBase.
    /// </summary>
    [SupportsMergeback(true)]
    public class FdoFeatureSource : AddDataSourceBase
    {
        /// <summary>
        /// Get/set the resource identifier. By calling the setter, necessary
        /// initialization actions will be taken automatically.
        /// </summary>
        public OSGeo.MapGuide.MgResourceIdentifier Identifier
        {
            get { return _identifier; }
            set
            {
                // Setting the same identifier again skips the resource lookup and coordinate
                // system initialisation.
                if (_identifier == value)
                    return; // There is no change of resource
                _identifier = value;
                // Connection info must be refreshed before coordinate systems are read from it.
                RetrieveConnectionInformation();
                InitializeCoordinateSystems();
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public FdoFeatureSource()
            : base()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="profileSchema">Well-formed profile schema who has required source information</param>
        public FdoFeatureSource(AddDataProfileSchema profileSchema)
            : base()
        {
            ImportFdoConnectionContext fdoConnectionContext = new ImportFdoConnectionContext();
            // An explicit identifier takes priority over matching by connection string.
            if (profileSchema.Identifier != null)
            {
                foreach (ImportFdoConnectionContext.ConnectionInformation info in
                            fdoConnectionContext.ConnectionSources)
                {
                    // Identifiers are compared as text, ignoring case.
                    if (info.Identifier.ToString().Equals(profileSchema.Identifier,
                                                            StringComparison.InvariantCultureIgnoreCase))
                    {
                        Identifier = info.Identifier;
                        this.Description = Identifier.Name;
                        break;
                    }
                }
                
                // Reaching here with a null Identifier means no open connection matched the
                // profile's identifier.
                if (Identifier == null)
                {
                    throw new AddDataException(
                        string.Format(Resources.FDOConnectionNotValid, profileSchema.Identifier));
                }

                // connection string is ignored if Identifier is specified.
                if ((profileSchema.SafeConnectionString != null) &&
                    (!ConnectionInfo.SafeConnectionString.Equals(
                        profileSchema.SafeConnectionString, StringComparison.InvariantCultureIgnoreCase)) &&
                    (!ConnectionInfo.ConnectionId.Equals(
                        profileSchema.SafeConnectionString, StringComparison.InvariantCultureIgnoreCase))
                   )
                {
                    throw new AddDataException(
                        string.Format(Resources.FDOConnectionNotValid, profileSchema.Identifier));
                }
            }
            else
            {
                ImportFdoConnectionContext.ConnectionInformation info = GetConnectionSource(fdoConnectionContext, profileSchema);
                if (info != null)
                {
                    Identifier = info.Identifier;
                    this.Description = info.Identifier.Name;
                }
                else
                {
                    throw new AddDataException(
                        string.Format(Resources.FDOConnectionNotValid, profileSchema.SafeConnectionString));
                }
            }
            LoadProfile(profileSchema, false /* just ignore the connection string(=file path) */);
        }


        /// <summary>
        /// This static function creates and returns an instance of this class 
        /// if the given profileSchema represents object of this class.
        /// </summary>
        /// <returns></returns>
        public static IAddDataSource Create(AddDataProfileSchema profileSchema)
        {
            // With no identifier, the probe succeeds only if an open connection matches the
            // connection string; with an identifier it always tries, so a mismatch throws instead
            // of returning null.
            if (profileSchema.Identifier == null)
            {
                ImportFdoConnectionContext fdoConnectionContext = new ImportFdoConnectionContext();
                ImportFdoConnectionContext.ConnectionInformation info = GetConnectionSource(fdoConnectionContext, profileSchema);
                if (info == null)
                {
                    return null;
                }
            }

            return new FdoFeatureSource(profileSchema);
        }      

            

        public override object Clone()
        {
            // The setter for Identifier runs a fresh resource lookup, and ConnectionInfo is
            // assigned after it; this copies the reference rather than rebuilding it.
            FdoFeatureSource newSource = new FdoFeatureSource()
            {
                Identifier = Identifier,
                Description = Description,
                ConnectionInfo = ConnectionInfo
            };

            newSource.InitializeCoordinateSystems();
            CoordSysUtil.CopyCoordinateSystem(this, newSource);

            return newSource;
        }

        /// <summary>
        /// This function retrieves all information of this file source and put them
        /// in a structure which is defined by AddDataProfileSchema.
        /// </summary>
        /// <returns></returns>
        public override AddDataProfileSchema GetProfile()
        {
            AddDataProfileSchema profile = base.GetProfile();
            // modify some information
            profile.Identifier = Identifier.ToString();

            return profile;
        }

        /// <summary>
        /// Load all information defined in AddDataProfileSchema.
        /// </summary>
        /// <param name="profileSchema"></param>
        /// <returns></returns>
        public override bool LoadProfile(AddDataProfileSchema profileSchema, bool matchConnection = true)
        {
            bool retVal = false;
            // Identifiers are compared without case when matching is requested; on a mismatch
            // nothing is loaded and false is returned.
            if(!matchConnection || string.Compare(profileSchema.Identifier, this.Identifier.ToString(), true) == 0)
            {
                retVal = base.LoadProfile(profileSchema, false /*just ignore the connection string(=file path)*/);
            }

            // Ignore the return value, it is just convenient for 'LoadSourcesFromFile'
            return retVal;
        }

        /// <summary>
        /// Determine if GIS data source is duplicatable
        /// </summary>
        public override Boolean IsDuplicatable
        {
            get { return false; }
        }

        /// <summary>
        /// Indicates whether mapping 1 source feature into many features in IM is allowed.
        /// </summary>
        public override Boolean Is1ToManyFeatureMappingAllowed
        {
            get { return true; }
        }

        /// <summary>
        /// Indicates whether mapping many source features into one single feature in IM is allowed.
        /// </summary>
        public override Boolean IsManyTo1FeatureMappingAllowed
        {
            get { return true; }
        }

        protected override ISyncSourceProvider NewSyncSourceProvider()
        {
            OSGeo.FDO.Connections.IConnection connection = CreateOpenSourceConnection();
            return SyncFdoSourceProvider.CreateSyncProvider(connection);
        }

        public override int GetExchangeOptions()
        {
            // With the closed-set option on, exchange and merge both use the same fixed option
            // value instead of the base options.
            if (turnOnClosedSetOption)
            {
                return 4128;
            }
            else
                return base.GetExchangeOptions();
        }


        public override int GetMergeOptions()
        {
            if (turnOnClosedSetOption)
            {
                return 4128;
            }
            else
                return base.GetMergeOptions();
        }

        public void TurnOnClosedSet(bool on)
        {
            turnOnClosedSetOption = on;
        }

        // Find the connection source whose safed connection string equals to 
        // connection string specified by profile schema.
        private static ImportFdoConnectionContext.ConnectionInformation GetConnectionSource(
                            ImportFdoConnectionContext fdoConnectionContext, AddDataProfileSchema profileSchema)
        {
            ImportFdoConnectionContext.ConnectionInformation matchingSource = null;
            // Enumerate all connections from FDO connection cache and 
            // check which file source matches the current file.
            AcMapFeatureService fs = AcMapServiceFactory.GetService(ServiceTypes.eFeature) as AcMapFeatureService;
            foreach (ImportFdoConnectionContext.ConnectionInformation fileSrc in fdoConnectionContext.ConnectionSources)
            {
                // Connections that are missing or closed are skipped, so only sources open at
                // probe time can match.
                OSGeo.FDO.Connections.IConnection fdoConnection = fs.GetFdoConnection(fileSrc.Identifier);
                if (fdoConnection == null || fdoConnection.ConnectionState == OSGeo.FDO.Connections.ConnectionState.ConnectionState_Closed)
                    continue;

                FdoConnectionInfo connectionInfo = new FdoConnectionInfo()
                {
                    Connection = fdoConnection
                };

                // A match on either the safe connection string or the connection id is enough.
                if (connectionInfo.SafeConnectionString.Equals(profileSchema.SafeConnectionString,
                                                                StringComparison.InvariantCultureIgnoreCase) ||
                    connectionInfo.ConnectionId.Equals(profileSchema.SafeConnectionString,
                                                                StringComparison.InvariantCultureIgnoreCase))
                {
                    matchingSource = fileSrc;
                    break;
                }
            }
            return matchingSource;
        }

        private void RetrieveConnectionInformation()
        {
            MgResourceService service = AcMapServiceFactory.GetService(ServiceTypes.eResource) as MgResourceService;
            if (service == null)
            {
                throw new ApplicationException("Failed to get MgResourceService from AcMapServiceFactory");
            }
            MgByteReader reader = service.GetResourceContent(_identifier);
            if (reader == null)
            {
                throw new ApplicationException(string.Format(
                    "Failed to get resource content for {0} from MgResourceService", _identifier.Name));
            }
            // The whole resource content is read at once; it is decoded as UTF-8 XML.
            Byte[] buf = new Byte[reader.GetLength()];
            reader.Read(buf, (int)reader.GetLength());

            string xmlContent = Encoding.UTF8.GetString(buf);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlContent);
            // The provider comes from the resource XML, while the connection string comes from the
            // live FDO connection.
            string providerName = xmlDoc.SelectSingleNode("/FeatureSource/Provider").InnerText;

            AcMapFeatureService fs = AcMapServiceFactory.GetService(ServiceTypes.eFeature) as AcMapFeatureService;
            if (fs == null)
            {
                throw new ApplicationException("Failed to get AcMapFeatureService from AcMapServiceFactory");
            }
            OSGeo.FDO.Connections.IConnection conn = fs.GetFdoConnection(_identifier);
            if (conn == null)
            {
                throw new ApplicationException("Failed to get FDO connection from AcMapFeatureService");
            }
            ConnectionInfo = new FdoConnectionInfo()
            {
                ProviderName = providerName,
                ConnectionString = conn.ConnectionString
            };
        }

        OSGeo.MapGuide.MgResourceIdentifier _identifier;
        bool turnOnClosedSetOption = false;
    }
}
