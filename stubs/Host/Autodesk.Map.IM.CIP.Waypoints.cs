// Stand-in for the outside namespace Autodesk.Map.IM.CIP.Waypoints.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Map.IM.CIP.Waypoints
{
    public static class AddDataWP
    {
        // The usage figures of each import, kept here and sent nowhere.
        internal static readonly List<string> Waypoints = new List<string>();

        public static void SetWaypoint(int sourceCount, IEnumerable<string> providerNames, List<int> classCounts, IEnumerable<string> schemaNames, int duplicateConnectionCount)
        {
            Waypoints.Add(string.Format(
                "sources={0}; providers={1}; classes={2}; schemas={3}; duplicates={4}",
                sourceCount,
                string.Join(",", providerNames ?? Enumerable.Empty<string>()),
                string.Join(",", classCounts ?? new List<int>()),
                string.Join(",", schemaNames ?? Enumerable.Empty<string>()),
                duplicateConnectionCount));
        }
    }
}
