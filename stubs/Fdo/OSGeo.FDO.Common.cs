// Stand-in for the outside namespace OSGeo.FDO.Common.
using System.Collections.Generic;

namespace OSGeo.FDO.Common
{
    /// <summary>
    /// The geometry types stop at MultiGeometry here, while FDO also defines curve geometry types.
    /// </summary>
    public class Exception : System.Exception
    {
        internal Exception(string message)
            : base(message)
        {
        }

        internal Exception(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // The numbers are the geometry type codes of WKB, which FGF bytes are here.
    public enum GeometryType
    {
        GeometryType_None = 0,
        GeometryType_Point = 1,
        GeometryType_LineString = 2,
        GeometryType_Polygon = 3,
        GeometryType_MultiPoint = 4,
        GeometryType_MultiLineString = 5,
        GeometryType_MultiPolygon = 6,
        GeometryType_MultiGeometry = 7,
    }

    // Splits a text at every character of the delimiters; empty parts are kept.
    public class StringCollection
    {
        private readonly List<StringElement> elements = new List<StringElement>();

        public StringCollection(string data, string delimiters)
        {
            if (data == null)
            {
                return;
            }

            char[] separators = string.IsNullOrEmpty(delimiters) ? new char[0] : delimiters.ToCharArray();
            foreach (string part in separators.Length == 0 ? new[] { data } : data.Split(separators))
            {
                this.elements.Add(new StringElement(part));
            }
        }

        public int Count { get { return this.elements.Count; } }

        public StringElement this[int index] { get { return this.elements[index]; } }
    }

    public class StringElement
    {
        internal StringElement(string value)
        {
            this.String = value;
        }

        public string String { get; }
    }
}
