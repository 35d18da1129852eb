using System;

using OSGeo.MapGuide;
using OSGeo.FDO;
using OSGeo.FDO.Connections;

using Autodesk.Map.IM.Exchange.AddData;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Exchange.AddData.Context;
using Autodesk.Map.IM.CIP.Waypoints;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Gis.Map.Platform.SyncService;
using ManagedInternal;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// DwgFileSource class offers the functionalities
    /// for data based on drawing files. It inherits from GisFileSource.
    /// </summary>
    public class DwgFileSource : GisFileSource
    {
        /// <summary>
        /// A bool variable to keep track of whether the layer Enabler has been initialized.
        /// </summary>
        private bool _LayerEnablerLoaded;

        /// <summary>
        /// Constructor
        /// </summary>
        public DwgFileSource() : base()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="profileSchema">Well-formed profile schema who has required source information</param>
        public  DwgFileSource(AddDataProfileSchema profileSchema)
        {
            // For drawing files the connection string carries the file path.
            string filePath = AddDataSourceBase.GetFilePathFromConnectionString(profileSchema.SafeConnectionString);
            if (string.IsNullOrEmpty(filePath))
            {
                throw new AddDataException(
                    string.Format(Resources.DwgFileNotSpecified, profileSchema.SafeConnectionString));
            }

            // The provider name passed here must match the one Create probes for and GetProfile
            // writes back.
            if (!ValidateAndInitialize(filePath, "Autodesk.DesignService"))
            {
                throw new AddDataException(
                    string.Format(Resources.DwgFileNotFound, filePath));
            }
            // The connection string has already been used for the file path, so it is not matched
            // again.
            LoadProfile(profileSchema, false /* just ignore the connection string(=file path) */);            
        }

        /// <summary>
        /// This static function creates and returns an instance of this class 
        /// if the given profileSchema represents object of this class.
        /// </summary>
        /// <returns></returns>
        public static IAddDataSource Create(AddDataProfileSchema profileSchema)
        {
            // Returning null instead of throwing lets the factory go on probing other types.
            string filePath = AddDataSourceBase.GetFilePathFromConnectionString(profileSchema.SafeConnectionString);
            if (string.IsNullOrEmpty(filePath))
                return null;

            DwgFileSource source = null;
            // With no provider in the profile, one is derived from the file path; an unknown
            // extension should not match this provider.
            string provider = profileSchema.ProviderName == null ? FdoUtility.GetProperProviderName(filePath) : profileSchema.ProviderName;
            if (provider.Equals("Autodesk.DesignService", StringComparison.InvariantCultureIgnoreCase))
                source = new DwgFileSource(profileSchema);
 
            return source;
        }

        /// <summary>
        /// Create an FDO connection for this data source.
        /// </summary>
        /// <returns></returns>
        public override IConnection CreateOpenSourceConnection()
        {
            if (ConnectionInfo == null)
            {
                return null;
            }
            // The connection is created once and reused; Clone resets the flag so a copy opens its
            // own connection.
            if (_LayerEnablerLoaded && ConnectionInfo.Connection != null)
            {
                return ConnectionInfo.Connection;
            }
            // The raw native FDO connection is wrapped through a non-public constructor found by
            // reflection; if that constructor is missing, null is returned.
            long fdoConnection = DwgEnablerHelper.DwgEnabler.CreateFdoConnection();
            Type IConnectionImpType = typeof(IConnectionImp);
            System.Reflection.ConstructorInfo ctor = IConnectionImpType.GetConstructor(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null, new Type[] { typeof(IntPtr), typeof(bool) }, null);
            if (ctor == null)
            {
                return null;
            }
            IConnectionImp connection = (IConnectionImp)ctor.Invoke(
                new object[] { new IntPtr(fdoConnection), true });
            if (connection == null)
            {
                return null;
            }

            // The connection string must be set before Open.
            connection.ConnectionString = ConnectionInfo.ConnectionString;
            connection.Open();
            ConnectionInfo.Connection = connection;
            _LayerEnablerLoaded = true;

            return connection;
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
            profile.ProviderName = "Autodesk.DesignService";

            return profile;
        }

        public override object Clone()
        {
            // The copy gets its own connection info and connection instead of sharing this
            // source's.
            DwgFileSource newSource = new DwgFileSource();

            newSource.FilePath = FilePath;
            newSource.ConnectionInfo = new FdoConnectionInfo()
            {
                ConnectionString = ConnectionInfo.ConnectionString,
                ProviderName = ConnectionInfo.ProviderName
            };
            newSource.Description = Description;
            newSource._LayerEnablerLoaded = false;
            newSource.CreateOpenSourceConnection();

            // A failure to read coordinate systems is ignored; CopyCoordinateSystem below carries
            // over this source's settings anyway.
            try
            {
                newSource.InitializeCoordinateSystems();
            }
            catch (System.Exception)
            {
            }
            CoordSysUtil.CopyCoordinateSystem(this, newSource);

            return newSource;
        }
    }
}
