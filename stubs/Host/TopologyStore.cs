// Stand-in support for the host's topologies: reads them from a model file's TB_TOPOLOGY table and checks their features.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Map.IM.Tools.Extensions;
using OSGeo.FDO.Connections;

namespace Autodesk.Map.IM.Data.Doc.Topologies
{
    internal static class TopologyStore
    {
        private const string TableName = "TB_TOPOLOGY";

        private static readonly ConditionalWeakTable<TBConnection, List<Topology>> topologies = new ConditionalWeakTable<TBConnection, List<Topology>>();

        // The topologies of the connection's model file, read once per connection so that their
        // state (initialized) lasts as long as the connection.
        internal static IEnumerable<Topology> Get(TBConnection connection)
        {
            if (connection.Store == null)
            {
                return Array.Empty<Topology>();
            }

            return topologies.GetValue(connection, Read);
        }

        // TB_TOPOLOGY(NAME, TYPE, FEATURE_CLASS) holds a row per defining feature class; the
        // topologies come in the order of their first row. No table: no topologies.
        private static List<Topology> Read(TBConnection connection)
        {
            List<Topology> result = new List<Topology>();
            IConnectionImp fdo = connection.Store;
            if (!SqliteStore.TableExists(fdo, TableName))
            {
                return result;
            }

            List<string> names = new List<string>();
            Dictionary<string, TopologyType> types = new Dictionary<string, TopologyType>();
            Dictionary<string, List<Autodesk.Map.IM.Data.FeatureClass>> classes = new Dictionary<string, List<Autodesk.Map.IM.Data.FeatureClass>>();
            foreach (Dictionary<string, object> row in fdo.ReadRows(TableName, null))
            {
                string name = Convert.ToString(row["NAME"]);
                if (!classes.ContainsKey(name))
                {
                    names.Add(name);
                    types.Add(name, (TopologyType)Enum.Parse(typeof(TopologyType), Convert.ToString(row["TYPE"]), true));
                    classes.Add(name, new List<Autodesk.Map.IM.Data.FeatureClass>());
                }

                Autodesk.Map.IM.Data.FeatureClass featureClass = connection.FeatureClasses.Get(Convert.ToString(row["FEATURE_CLASS"]));
                if (featureClass != null)
                {
                    classes[name].Put(featureClass);
                }
            }

            foreach (string name in names)
            {
                switch (types[name])
                {
                    case TopologyType.Area:
                        result.Add(new AreaTopology(connection, classes[name]));
                        break;
                    case TopologyType.Logical:
                        result.Add(new LogicalTopology(connection, classes[name]));
                        break;
                    default:
                        result.Add(new Topology(connection, types[name], classes[name]));
                        break;
                }
            }
            return result;
        }

        // Reads the features of the topology's defining classes: a feature of a class with a
        // geometry property whose geometry is null is an error.
        internal static TopologyCheck Check(Topology topology)
        {
            IConnectionImp fdo = topology.Connection.Store;
            TopologyCheck check = new TopologyCheck();
            foreach (Autodesk.Map.IM.Data.FeatureClass featureClass in topology.DefiningFeatureClasses)
            {
                Attribute geometry = featureClass.Attributes.Geometry;
                List<Dictionary<string, object>> rows = fdo.ReadRows(featureClass.Name, null);
                check.FeatureCount += rows.Count;
                if (geometry == null)
                {
                    continue;
                }

                List<Dictionary<string, object>> withoutGeometry = rows.FindAll(row => !row.TryGetValue(geometry.Name, out object value) || value == null);
                if (withoutGeometry.Count != 0)
                {
                    check.Errors.Add(featureClass, withoutGeometry);
                }
            }
            return check;
        }
    }

    // What a checker found in a topology's defining classes.
    internal class TopologyCheck
    {
        internal int FeatureCount { get; set; }

        // The features without geometry, by class; a class without such features is left out.
        internal Dictionary<Autodesk.Map.IM.Data.FeatureClass, List<Dictionary<string, object>>> Errors { get; } = new Dictionary<Autodesk.Map.IM.Data.FeatureClass, List<Dictionary<string, object>>>();
    }
}
