// Stand-in for the outside namespace OSGeo.FDO.Common.
using System;
using System.Collections.Generic;

namespace OSGeo.FDO.Common
{
    public class Exception : System.Exception
    {

    }

    public enum GeometryType
    {
        GeometryType_LineString,
        GeometryType_MultiGeometry,
        GeometryType_MultiLineString,
        GeometryType_MultiPolygon,
        GeometryType_None,
        GeometryType_Point,
        GeometryType_Polygon,
    }

    public class StringCollection
    {
        public StringCollection(string data, string delimiters)
        {
        }

        public int Count { get { throw new NotSupportedException(); } }

        public StringElement this[int index] { get { throw new NotSupportedException(); } }
    }

    public class StringElement
    {
        public string String { get { throw new NotSupportedException(); } }
    }
}
