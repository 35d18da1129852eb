// Stand-in for the outside namespace Autodesk.Map.IM.LogicalTopology.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.LogicalTopology.Initialization;

namespace Autodesk.Map.IM.LogicalTopology
{
    public class Maintainance : IDisposable
    {
        public Maintainance(TBConnection connection)
        {
        }

        // The logic (sources and targets of the network) may be null: none is registered here.
        public void InitializeTopology(Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology topology, ITopologyInitializationLogic logic, IStatusDisplay statusDisplay)
        {
            topology.IsInitialized = true;
        }

        public void Dispose()
        {
        }
    }
}
