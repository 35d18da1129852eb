// Stand-in for outside namespaces that the plug-in imports but takes no type from: OSGeo.FDO.Runtime OSGeo.FDO.Raster OSGeo.FDO.Connections.Configuration OSGeo.FDO.Commands.DataStoreManagement OSGeo.FDO.Commands.ExtendedDataStoreManagement.

namespace OSGeo.FDO.Runtime
{
    internal static class NamespaceMarker
    {
    }
}

namespace OSGeo.FDO.Raster
{
    internal static class NamespaceMarker
    {
    }
}

namespace OSGeo.FDO.Connections.Configuration
{
    internal static class NamespaceMarker
    {
    }
}

namespace OSGeo.FDO.Commands.DataStoreManagement
{
    internal static class NamespaceMarker
    {
    }
}

namespace OSGeo.FDO.Commands.ExtendedDataStoreManagement
{
    internal static class NamespaceMarker
    {
    }
}
