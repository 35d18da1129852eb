// Stand-in for the outside namespace Autodesk.Map.IM.Graphic.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Graphic
{
    public class BoundingCube
    {
        public BoundingCube(double minX, double minY, double maxX, double maxY)
        {
        }

        public BoundingCube()
        {
        }

        public double Height { get { throw new NotSupportedException(); } }

        public double MaxX { get { throw new NotSupportedException(); } }

        public double MaxY { get { throw new NotSupportedException(); } }

        public double MinX { get { throw new NotSupportedException(); } }

        public double MinY { get { throw new NotSupportedException(); } }

        public double Width { get { throw new NotSupportedException(); } }

        public void UpdateBounds(BoundingCube other)
        {
            throw new NotSupportedException();
        }
    }

    public abstract class Geometry
    {

    }

    public class LineString : Autodesk.Map.IM.Graphic.Geometry
    {

    }

    public class MultiLineString : Autodesk.Map.IM.Graphic.Geometry
    {

    }

    public class MultiPolygon : Autodesk.Map.IM.Graphic.Geometry
    {

    }

    public class Point : Autodesk.Map.IM.Graphic.Geometry
    {

    }

    public class Polygon : Autodesk.Map.IM.Graphic.Geometry
    {

    }
}
