// Stand-in for the outside namespace OSGeo.FDO.Connections.Capabilities.

namespace OSGeo.FDO.Connections.Capabilities
{
    public interface ICommandCapabilities
    {
        bool SupportsSelectDistinct();
    }
}
