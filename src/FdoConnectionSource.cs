/*
 * Represents an exchange source reached through any FDO provider and connection string. The
 * profile constructor checks that a provider name is present and then opens the connection through
 * ValidateAndInitialize. Next it initializes coordinate systems and loads the rest of the profile.
 * A missing provider or a failed open becomes an AddDataException. Clone gives the new source the
 * same connection info and then copies the coordinate system onto it.
 */
using System;
using Autodesk.Map.IM.Graphic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Data.Provider.FDO.FeatureServiceWrapper;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.ModelEnabling;
using Autodesk.Gis.Map.Platform;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Gis.Map.Platform.ModelingService;
using Autodesk.Map.Platform;
using Autodesk.Map.IM.FeatureRules;
using OSGeo.FDO.Commands;
using OSGeo.FDO.Common;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Runtime;
using OSGeo.FDO.Schema;
using Autodesk.Map.IM.Forms;
using OSGeo.MapGuide;
using OSGeo.FDO.Expression;
using JetBrains.Annotations;
using OSGeo.FDO.Geometry;

namespace Autodesk.Map.IM.Exchange.AddData
{
    public class FdoConnectionSource : AddDataSourceBase
    {
        public FdoConnectionSource()
        {
        }

        public FdoConnectionSource(AddDataProfileSchema profileSchema)
        {
            // A missing provider fails before any connection attempt. The messages use
            // SafeConnectionString rather than the raw connection string.
            if (profileSchema.ProviderName == null)
                throw new AddDataException(string.Format(Resources.FdoConnectionNoProvider,
                    profileSchema.SafeConnectionString));

            if (!this.ValidateAndInitialize(profileSchema.SafeConnectionString, profileSchema.ProviderName))
                throw new AddDataException(string.Format(Resources.FdoConnectionFailed, profileSchema.ProviderName, profileSchema.SafeConnectionString));

            LoadProfile(profileSchema, false);


        }

        #region IAddDataSource
        /// <summary>
        /// Stores the connection info before opening, so it stays set even when the open fails and
        /// false is returned. Errors from coordinate-system initialization are not caught here;
        /// they propagate to the caller.
        /// </summary>
        public virtual bool ValidateAndInitialize([CanBeNull]string connectionString, string providerName)
        {
            FdoConnectionInfo connInfo = new FdoConnectionInfo();
            connInfo.ProviderName = providerName;
            connInfo.ConnectionString = connectionString;
            this.ConnectionInfo = connInfo;

            OSGeo.FDO.Connections.IConnection conn = this.CreateOpenSourceConnection();

            if (null == conn)
            {
                return false;
            }

            this.InitializeCoordinateSystems();

            return true;
        }

        #endregion IAddDataSource
        #region ICloneable
        public override object Clone()
        {
            FdoConnectionSource result = new FdoConnectionSource { ConnectionInfo = this.ConnectionInfo };
            // A failure to initialize coordinate systems is tolerated. CopyCoordinateSystem then
            // copies the original's coordinate settings onto the clone in either case.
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
        #endregion ICloneable
    }
}
