// Stand-in for the outside namespace Autodesk.Map.IM.CIP.Waypoints.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.CIP.Waypoints
{
    public static class AddDataWP
    {
        public static void SetWaypoint(int sourceCount, IEnumerable<string> providerNames, List<int> classCounts, IEnumerable<string> schemaNames, int duplicateConnectionCount)
        {
            throw new NotSupportedException();
        }
    }
}
