// Stand-in for the outside namespace Autodesk.Gis.Map.Platform.
using System;
using System.Collections.Generic;
using OSGeo.FDO.ClientServices;
using OSGeo.MapGuide;

namespace Autodesk.Gis.Map.Platform
{
    // The map's feature service: the feature sources the host registered, each opened once.
    public class AcMapFeatureService : MgFeatureService
    {
        // The map's feature sources, in the order the host registered them (also the lock of
        // the registrations and connections).
        internal static readonly List<FeatureSourceRegistration> Registrations = new List<FeatureSourceRegistration>();

        // The open connection of each feature source, by resource id.
        private static readonly Dictionary<string, OSGeo.FDO.Connections.IConnection> Connections = new Dictionary<string, OSGeo.FDO.Connections.IConnection>();

        internal AcMapFeatureService()
        {
        }

        // The host registers a feature source (a document's database, a source the user added).
        // A source registered again under the same id replaces the earlier one.
        internal static MgResourceIdentifier RegisterFeatureSource(string resourceId, string providerName, string connectionString)
        {
            lock (Registrations)
            {
                UnregisterFeatureSource(resourceId);
                Registrations.Add(new FeatureSourceRegistration
                {
                    ResourceId = resourceId,
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }

            return new MgResourceIdentifier(resourceId);
        }

        // Removes the source and closes its cached connection.
        internal static void UnregisterFeatureSource(string resourceId)
        {
            lock (Registrations)
            {
                Registrations.RemoveAll(r => r.ResourceId == resourceId);
                OSGeo.FDO.Connections.IConnection connection;
                if (Connections.TryGetValue(resourceId, out connection))
                {
                    Connections.Remove(resourceId);
                    connection.Close();
                }
            }
        }

        // The registration under the resource id, or null.
        internal static FeatureSourceRegistration FindRegistration(string resourceId)
        {
            lock (Registrations)
            {
                return Registrations.Find(r => r.ResourceId == resourceId);
            }
        }

        // Opens the source's connection on first use and hands out that same connection after.
        public OSGeo.FDO.Connections.IConnection GetFdoConnection(MgResourceIdentifier featureSourceId)
        {
            string resourceId = featureSourceId.ToString();
            lock (Registrations)
            {
                OSGeo.FDO.Connections.IConnection connection;
                if (Connections.TryGetValue(resourceId, out connection))
                {
                    return connection;
                }

                FeatureSourceRegistration registration = FindRegistration(resourceId);
                if (registration == null)
                {
                    throw new MgUnclassifiedException(string.Format("The feature source {0} is not in the map.", resourceId));
                }

                using (var manager = FeatureAccessManager.GetConnectionManager())
                {
                    connection = manager.CreateConnection(registration.ProviderName);
                }

                if (connection == null)
                {
                    throw new MgUnclassifiedException(string.Format("The provider {0} of the feature source {1} is not installed.", registration.ProviderName, resourceId));
                }

                connection.ConnectionString = registration.ConnectionString;
                connection.Open();
                Connections.Add(resourceId, connection);
                return connection;
            }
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
        private static readonly MgResourceService ResourceService = new MgResourceService();

        private static readonly AcMapFeatureService FeatureService = new AcMapFeatureService();

        // One resource service and one feature service, whichever family of constants names them.
        public static MgService GetService(int serviceType)
        {
            switch (serviceType)
            {
                case MgServiceType.FeatureService:
                case Autodesk.Gis.Map.Platform.ServiceType.FeatureService:
                case ServiceTypes.eFeature:
                    return FeatureService;
                case MgServiceType.ResourceService:
                case ServiceTypes.eResource:
                    return ResourceService;
                default:
                    throw new ArgumentOutOfRangeException("serviceType", serviceType, "No such service.");
            }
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
