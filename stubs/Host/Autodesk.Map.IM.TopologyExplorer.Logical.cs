// Stand-in for the outside namespace Autodesk.Map.IM.TopologyExplorer.Logical.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Forms;

namespace Autodesk.Map.IM.TopologyExplorer.Logical
{
    public class DocumentPlugIn
    {
        public LogicalTopologyCheckerData FindErrorsForLogicalTopology(Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology topology, JobPerimeter perimeter, IStatusDisplay statusDisplay)
        {
            throw new NotSupportedException();
        }

        public static bool TryGetPlugIn(Document document, out Autodesk.Map.IM.TopologyExplorer.Logical.DocumentPlugIn plugIn)
        {
            throw new NotSupportedException();
        }
    }

    public class LogicalTopologyCheckerData
    {
        public ICollection<object> Categories { get { throw new NotSupportedException(); } }
    }
}
