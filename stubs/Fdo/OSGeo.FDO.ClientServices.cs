// Stand-in for the outside namespace OSGeo.FDO.ClientServices.
using System;
using OSGeo.FDO.Connections;

namespace OSGeo.FDO.ClientServices
{
    public static class FeatureAccessManager
    {
        public static IConnectionManager GetConnectionManager()
        {
            return new ConnectionManager();
        }

        // The one installed provider is the SQLite store; it answers to its name with or without
        // its version ("OSGeo.SQLite", "OSGeo.SQLite.1.0"). Any other name gives null.
        private sealed class ConnectionManager : IConnectionManager
        {
            public IConnection CreateConnection(string providerName)
            {
                if (string.Equals(providerName, IConnectionImp.Provider, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(providerName, IConnectionImp.Provider + "." + IConnectionImp.Version, StringComparison.OrdinalIgnoreCase))
                {
                    return new IConnectionImp();
                }
                return null;
            }

            public void Dispose()
            {
            }
        }
    }
}
