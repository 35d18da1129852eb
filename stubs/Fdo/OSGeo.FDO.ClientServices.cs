// Stand-in for the outside namespace OSGeo.FDO.ClientServices.
using System;
using System.Collections.Generic;
using OSGeo.FDO.Connections;

namespace OSGeo.FDO.ClientServices
{
    public static class FeatureAccessManager
    {
        public static IConnectionManager GetConnectionManager()
        {
            throw new NotSupportedException();
        }
    }
}
