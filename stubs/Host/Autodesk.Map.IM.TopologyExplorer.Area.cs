// Stand-in for the outside namespace Autodesk.Map.IM.TopologyExplorer.Area.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Doc.Topologies;

namespace Autodesk.Map.IM.TopologyExplorer.Area
{
    public class AreaTopologyCheckerData
    {
        private TopologyCheck check;

        private AreaTopologyCheckerData(Autodesk.Map.IM.Data.Doc.Topologies.AreaTopology topology)
        {
            this.Topology = topology;
        }

        internal Autodesk.Map.IM.Data.Doc.Topologies.AreaTopology Topology { get; }

        public bool HasFeatures
        {
            get
            {
                if (this.check == null)
                {
                    this.check = TopologyStore.Check(this.Topology);
                }
                return this.check.FeatureCount != 0;
            }
        }

        public bool FindErrors()
        {
            this.check = TopologyStore.Check(this.Topology);
            return this.check.Errors.Count != 0;
        }

        public static AreaTopologyCheckerData GetAreaTopologyExplorerData(Autodesk.Map.IM.Data.Doc.Topologies.AreaTopology topology)
        {
            return new AreaTopologyCheckerData(topology);
        }
    }
}
