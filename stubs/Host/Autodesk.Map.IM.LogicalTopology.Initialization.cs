// Stand-in for the outside namespace Autodesk.Map.IM.LogicalTopology.Initialization.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.LogicalTopology.Initialization
{
    public interface ITopologyInitializationLogic
    {

    }
}
