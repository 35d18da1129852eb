/*
 * Represents a file-based exchange source built from a file path. Create reads the path from a
 * profile's connection string and takes the provider from the profile, or infers it from the file.
 * It builds a source only for the SDF, SQLite and SHP providers. ValidateAndInitialize derives the
 * FDO connection info from the path, opens the connection and initializes coordinate systems. If
 * no description is set, it uses the file name. Clone copies the path, connection details and
 * description, then the coordinate system.
 */
using System;
using Autodesk.Gis.Map.Platform;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.IM.FeatureRules;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Provider;
using System.IO;
using OSGeo.FDO.Common;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Connections.Capabilities;
using OSGeo.FDO.Connections.Configuration;
using OSGeo.FDO.ClientServices;
using OSGeo.FDO.Raster;
using OSGeo.FDO.Schema;
using FdoDataType = OSGeo.FDO.Schema.DataType;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Commands.DataStoreManagement;
using OSGeo.FDO.Commands.Schema;
using OSGeo.FDO.Commands.ExtendedDataStoreManagement;
using OSGeo.FDO;
using OSGeo.MapGuide.Foundation;
using OSGeo.MapGuide;

namespace Autodesk.Map.IM.Exchange.AddData
{
    public class GisFileSource : AddDataSourceBase
    {
        public GisFileSource()
        {
            this.FilePath = null;
        }

        /// <summary>
        /// Unlike Create, this constructor accepts any provider name. A missing path or a failed
        /// validation throws AddDataException naming the connection string or the path.
        /// </summary>
        public GisFileSource(AddDataProfileSchema profileSchema)
        {
            string filePath = GetFilePathFromConnectionString(profileSchema.SafeConnectionString);

            if (string.IsNullOrEmpty(filePath))
                throw new AddDataException(string.Format(Resources.GisFileNotSpecified,
                    profileSchema.SafeConnectionString));

            if (!this.ValidateAndInitialize(filePath, profileSchema.ProviderName))
                throw new AddDataException(string.Format(Resources.GisFileNotFound, filePath));

            LoadProfile(profileSchema, false);
        }

        /// <summary>
        /// Gets the file path of this source.
        /// </summary>
        public string FilePath
        {
            get;
            protected set;
        }

        public override bool IsDuplicatable
        {
            get { return false; }
        }

        public static IAddDataSource Create(AddDataProfileSchema profileSchema)
        {
            GisFileSource gisFileSource = null;
            string filePath = GetFilePathFromConnectionString(profileSchema.SafeConnectionString);
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }

            // Provider names are compared case-insensitively. Any other provider makes Create
            // return null, while a failure inside the constructor still throws.
            string providerName = profileSchema.ProviderName == null ? FdoUtility.GetProperProviderName(filePath) : profileSchema.ProviderName;
            if (providerName.Equals("OSGeo.SDF", StringComparison.InvariantCultureIgnoreCase)
                || providerName.Equals("OSGeo.SQLite", StringComparison.InvariantCultureIgnoreCase)
                || providerName.Equals("OSGeo.SHP", StringComparison.InvariantCultureIgnoreCase))
            {
                gisFileSource = new GisFileSource(profileSchema);
            }

            return gisFileSource;
        }

        #region IAddDataSource
        /// <summary>
        /// When providerName is null or empty, both the connection string and the provider are
        /// inferred from the path. Otherwise the connection string is generated for the given
        /// provider.
        /// </summary>
        public virtual bool ValidateAndInitialize(string filePath, string providerName = null)
        {
            this.FilePath = filePath;
            if (string.IsNullOrEmpty(providerName))
            {
                this.ConnectionInfo = new FdoConnectionInfo
                {
                    ConnectionString = FdoUtility.GenerateConnectionString(this.FilePath),
                    ProviderName = FdoUtility.GetProperProviderName(this.FilePath)
                };
            }
            else
            {
                this.ConnectionInfo = new FdoConnectionInfo
                {
                    ConnectionString = FdoUtility.GenerateConnectionString(providerName, this.FilePath),
                    ProviderName = providerName
                };
            }

            // Returns false both when the connection fails to open and when coordinate-system
            // initialization throws. FdoConnectionSource, by contrast, lets the coordinate-system
            // error propagate.
            IConnection conn = this.CreateOpenSourceConnection();

            if (null == conn)
            {
                return false;
            }

            try
            {
                this.InitializeCoordinateSystems();
            }
            catch (System.Exception)
            {
                return false;
            }

            // A description that is already set is kept. Otherwise the file name with its
            // extension becomes the description, so a path ending in parcels.sdf gives
            // parcels.sdf.
            if (null == this.Description)
            {
                FileInfo fi = new FileInfo(filePath);
                this.Description = fi.Name;
            }

            return true;
        }

        #region ICloneable
        /// <summary>
        /// Builds a new FdoConnectionInfo with the same connection string and provider rather than
        /// reusing the original object. It copies the path and description without calling
        /// ValidateAndInitialize, and tolerates a failure to initialize coordinate systems.
        /// </summary>
        public override object Clone()
        {
            GisFileSource result = new GisFileSource();
            result.FilePath = this.FilePath;
            result.ConnectionInfo = new FdoConnectionInfo { ConnectionString = this.ConnectionInfo.ConnectionString, ProviderName = this.ConnectionInfo.ProviderName };
            result.Description = this.Description;

            try
            {
                result.InitializeCoordinateSystems();
            }
            catch (System.Exception)
            {
                // it's acceptable if coordinate system cannot be initialized, just a normal clone is required
            }
            CoordSysUtil.CopyCoordinateSystem(this, result);

            return result;
        }
        #endregion
        #endregion IAddDataSource

    }
}
