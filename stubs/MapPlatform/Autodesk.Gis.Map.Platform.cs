// Stand-in for the outside namespace Autodesk.Gis.Map.Platform.
using System;
using System.Collections.Generic;
using OSGeo.MapGuide;

namespace Autodesk.Gis.Map.Platform
{
    public class AcMapFeatureService : MgFeatureService
    {
        public OSGeo.FDO.Connections.IConnection GetFdoConnection(MgResourceIdentifier featureSourceId)
        {
            throw new NotSupportedException();
        }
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
