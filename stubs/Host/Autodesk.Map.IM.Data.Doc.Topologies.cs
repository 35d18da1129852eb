// Stand-in for the outside namespace Autodesk.Map.IM.Data.Doc.Topologies.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Data.Doc.Topologies
{
    public class AreaTopology : Topology
    {

    }

    public class LogicalTopology : Topology
    {

    }

    public class Topology
    {
        public IEnumerable<Autodesk.Map.IM.Data.FeatureClass> DefiningFeatureClasses { get { throw new NotSupportedException(); } }

        public IEnumerable<Autodesk.Map.IM.Data.FeatureClass> SupportFeatureClasses { get { throw new NotSupportedException(); } }

        public TopologyType Type { get { throw new NotSupportedException(); } }
    }
}
