// Stand-in for the outside namespace Autodesk.Map.IM.Graphic.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Graphic
{
    // A 2D extent. The empty one (no bounds yet) has negative width and height.
    public class BoundingCube
    {
        public BoundingCube(double minX, double minY, double maxX, double maxY)
        {
            this.MinX = minX;
            this.MinY = minY;
            this.MaxX = maxX;
            this.MaxY = maxY;
        }

        public BoundingCube()
            : this(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity)
        {
        }

        public double Height { get { return this.MaxY - this.MinY; } }

        public double MaxX { get; private set; }

        public double MaxY { get; private set; }

        public double MinX { get; private set; }

        public double MinY { get; private set; }

        public double Width { get { return this.MaxX - this.MinX; } }

        // Widens this extent to take in the other.
        public void UpdateBounds(BoundingCube other)
        {
            this.MinX = Math.Min(this.MinX, other.MinX);
            this.MinY = Math.Min(this.MinY, other.MinY);
            this.MaxX = Math.Max(this.MaxX, other.MaxX);
            this.MaxY = Math.Max(this.MaxY, other.MaxY);
        }
    }

    /// <summary>
    /// Every geometry class of this stub has an empty body and carries no coordinates, unlike the
    /// library's geometries.
    /// </summary>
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
