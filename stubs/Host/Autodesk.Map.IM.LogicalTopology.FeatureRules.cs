// Stand-in for the outside namespace Autodesk.Map.IM.LogicalTopology.FeatureRules.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.LogicalTopology.Initialization;

namespace Autodesk.Map.IM.LogicalTopology.FeatureRules
{
    public class LogicalTopologyRules
    {
        public ITopologyInitializationLogic GetInitializationLogicFor(Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology topology)
        {
            // This stub always throws NotSupportedException instead of returning initialization
            // logic for the topology.
            throw new NotSupportedException();
        }
    }
}
