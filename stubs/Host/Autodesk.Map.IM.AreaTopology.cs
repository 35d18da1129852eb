// Stand-in for the outside namespace Autodesk.Map.IM.AreaTopology.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;

namespace Autodesk.Map.IM.AreaTopology
{
    public class Maintainance : IDisposable
    {
        public Maintainance(TBConnection connection)
        {
        }

        public void InitializeTopology(Autodesk.Map.IM.Data.Doc.Topologies.AreaTopology topology, IStatusDisplay statusDisplay)
        {
            // Only the flag is set here, unlike the host, which builds the topology.
            topology.IsInitialized = true;
        }

        public void Dispose()
        {
        }
    }
}
