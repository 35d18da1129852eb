// Stand-in for the outside namespace Autodesk.Map.IM.TopologyExplorer.Area.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.TopologyExplorer.Area
{
    public class AreaTopologyCheckerData
    {
        public bool HasFeatures { get { throw new NotSupportedException(); } }

        public bool FindErrors()
        {
            throw new NotSupportedException();
        }

        public static AreaTopologyCheckerData GetAreaTopologyExplorerData(Autodesk.Map.IM.Data.Doc.Topologies.AreaTopology topology)
        {
            throw new NotSupportedException();
        }
    }
}
