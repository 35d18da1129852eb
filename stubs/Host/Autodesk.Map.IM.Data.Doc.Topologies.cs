// Stand-in for the outside namespace Autodesk.Map.IM.Data.Doc.Topologies.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Data.Doc.Topologies
{
    public class AreaTopology : Topology
    {
        internal AreaTopology(TBConnection connection, IList<Autodesk.Map.IM.Data.FeatureClass> definingFeatureClasses)
            : base(connection, TopologyType.Area, definingFeatureClasses)
        {
        }
    }

    public class LogicalTopology : Topology
    {
        internal LogicalTopology(TBConnection connection, IList<Autodesk.Map.IM.Data.FeatureClass> definingFeatureClasses)
            : base(connection, TopologyType.Logical, definingFeatureClasses)
        {
        }
    }

    // A topology of the model file (a row group of TB_TOPOLOGY). Nothing in the model file names
    // support classes (the helper classes a topology keeps for itself), so there are none.
    public class Topology
    {
        private readonly IList<Autodesk.Map.IM.Data.FeatureClass> definingFeatureClasses;

        internal Topology(TBConnection connection, TopologyType type, IList<Autodesk.Map.IM.Data.FeatureClass> definingFeatureClasses)
        {
            this.Connection = connection;
            this.Type = type;
            this.definingFeatureClasses = definingFeatureClasses;
        }

        // The model database the topology belongs to.
        internal TBConnection Connection { get; }

        // Set by the maintenance's InitializeTopology.
        internal bool IsInitialized { get; set; }

        public IEnumerable<Autodesk.Map.IM.Data.FeatureClass> DefiningFeatureClasses
        {
            get { return new System.Collections.ObjectModel.ReadOnlyCollection<Autodesk.Map.IM.Data.FeatureClass>(this.definingFeatureClasses); }
        }

        public IEnumerable<Autodesk.Map.IM.Data.FeatureClass> SupportFeatureClasses
        {
            get { return Array.Empty<Autodesk.Map.IM.Data.FeatureClass>(); }
        }

        public TopologyType Type { get; }
    }
}
