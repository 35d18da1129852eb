// Stand-in for the outside namespace Autodesk.Gis.Map.Platform.
using System;
using System.Collections.Generic;
using OSGeo.MapGuide;

namespace Autodesk.Gis.Map.Platform
{
    public class AcMapFeatureService : MgFeatureService
    {
        // The map's feature sources, in the order the host registered them.
        internal static readonly List<FeatureSourceRegistration> Registrations = new List<FeatureSourceRegistration>();

        // The host registers a feature source (a document's database, a source the user added).
        internal static MgResourceIdentifier RegisterFeatureSource(string resourceId, string providerName, string connectionString)
        {
            throw new NotSupportedException();
        }

        // Removes the source and closes its cached connection.
        internal static void UnregisterFeatureSource(string resourceId)
        {
            throw new NotSupportedException();
        }

        public OSGeo.FDO.Connections.IConnection GetFdoConnection(MgResourceIdentifier featureSourceId)
        {
            throw new NotSupportedException();
        }
    }

    internal class FeatureSourceRegistration
    {
        internal string ResourceId { get; set; }

        internal string ProviderName { get; set; }

        internal string ConnectionString { get; set; }
    }

    public static class AcMapServiceFactory
    {
        public static MgService GetService(int serviceType)
        {
            throw new NotSupportedException();
        }
    }

    public static class ServiceType
    {
        public const int FeatureService = 3;
    }

    public static class ServiceTypes
    {
        public const int eFeature = 4;

        public const int eResource = 5;
    }
}
