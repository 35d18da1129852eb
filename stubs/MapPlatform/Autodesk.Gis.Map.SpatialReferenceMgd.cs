// Stand-in for the outside namespace Autodesk.Gis.Map.SpatialReferenceMgd.
using System;
using System.Collections.Generic;
using OSGeo.MapGuide;

namespace Autodesk.Gis.Map.SpatialReferenceMgd
{
    public class AcMapCoordinateSystemLoadFailedException : System.Exception
    {

    }

    public class AcMapCoordinateSystemTransformation
    {
        public void Dispose()
        {
        }

        public static AcMapCoordinateSystemTransformation Load(string fromCs, string toCs)
        {
            throw new NotSupportedException();
        }

        public MgCoordinate Transform(double x, double y)
        {
            throw new NotSupportedException();
        }
    }

    public class AcMapCoordinateSystemTransformationFailedException : System.Exception
    {

    }

    public static class CoordinateSystemUtility
    {
        // Reprojects a WKB geometry; each system is given as a code or as WKT. The exchange engine
        // calls it when the source's and the target's systems differ.
        internal static byte[] TransformGeometry(byte[] wkb, string fromCs, string toCs)
        {
            throw new NotSupportedException();
        }

        public static string AdskIdToWkt(string adskId)
        {
            throw new NotSupportedException();
        }

        public static string EpsgIdToWkt(int epsgCode)
        {
            throw new NotSupportedException();
        }

        public static bool IsAdskIdExists(string adskId)
        {
            throw new NotSupportedException();
        }

        public static string ToAdskId(string coordinateSystem)
        {
            throw new NotSupportedException();
        }

        public static string WktToAdskId(string wkt)
        {
            throw new NotSupportedException();
        }
    }
}
