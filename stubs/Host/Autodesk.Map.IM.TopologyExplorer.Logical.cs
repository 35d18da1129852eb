// Stand-in for the outside namespace Autodesk.Map.IM.TopologyExplorer.Logical.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Doc.Topologies;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Forms;

namespace Autodesk.Map.IM.TopologyExplorer.Logical
{
    // The logical topology checker, a plug-in the host loads into each document.
    public class DocumentPlugIn : Autodesk.Map.IM.Forms.DocumentPlugIn
    {
        // The perimeter (a job's area) is not used: the whole topology is checked.
        public LogicalTopologyCheckerData FindErrorsForLogicalTopology(Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology topology, JobPerimeter perimeter, IStatusDisplay statusDisplay)
        {
            TopologyCheck check = TopologyStore.Check(topology);
            List<object> categories = new List<object>();
            foreach (KeyValuePair<Autodesk.Map.IM.Data.FeatureClass, List<Dictionary<string, object>>> error in check.Errors)
            {
                categories.Add(new LogicalTopologyErrorCategory(error.Value));
            }
            return new LogicalTopologyCheckerData(topology, categories);
        }

        public static bool TryGetPlugIn(Document document, out Autodesk.Map.IM.TopologyExplorer.Logical.DocumentPlugIn plugIn)
        {
            plugIn = document == null ? null : document.PlugIns.OfType<DocumentPlugIn>().FirstOrDefault();
            return plugIn != null;
        }
    }

    public class LogicalTopologyCheckerData
    {
        internal LogicalTopologyCheckerData(Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology topology, ICollection<object> categories)
        {
            this.Topology = topology;
            this.Categories = categories;
        }

        internal Autodesk.Map.IM.Data.Doc.Topologies.LogicalTopology Topology { get; }

        // One LogicalTopologyErrorCategory per defining class that holds features without geometry.
        public ICollection<object> Categories { get; }
    }

    // The features of one defining class that have no geometry.
    internal class LogicalTopologyErrorCategory
    {
        internal LogicalTopologyErrorCategory(List<Dictionary<string, object>> features)
        {
            this.Features = features;
        }

        internal List<Dictionary<string, object>> Features { get; }
    }
}
