// Stand-in for the outside namespace OSGeo.FDO.Connections.Capabilities.
using System;
using System.Collections.Generic;

namespace OSGeo.FDO.Connections.Capabilities
{
    public interface ICommandCapabilities
    {
        bool SupportsSelectDistinct();
    }
}
