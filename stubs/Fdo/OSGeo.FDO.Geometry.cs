// Stand-in for the outside namespace OSGeo.FDO.Geometry.
using System;
using System.Collections.Generic;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace OSGeo.FDO.Geometry
{
    public class DirectPositionCollection
    {
        private readonly List<IDirectPosition> positions = new List<IDirectPosition>();

        public DirectPositionCollection()
        {
        }

        public int Count { get { return this.positions.Count; } }

        public IDirectPosition this[int index] { get { return this.positions[index]; } }

        public void Add(IDirectPosition value)
        {
            this.positions.Add(value);
        }

        public void Dispose()
        {
        }
    }

    public class LinearRingCollection
    {
    }

    // FGF bytes are WKB here; the geometries are NetTopologySuite geometries.
    public class FgfGeometryFactory : IDisposable
    {
        public FgfGeometryFactory()
        {
        }

        public IGeometry CreateGeometryFromFgf(byte[] fgf)
        {
            if (fgf == null)
            {
                return null;
            }

            return GeometryImp.Wrap(Wkb.Read(fgf));
        }

        public ILinearRing CreateLinearRing(DirectPositionCollection positions)
        {
            List<Coordinate> coordinates = new List<Coordinate>();
            for (int i = 0; i < positions.Count; i++)
            {
                coordinates.Add(new Coordinate(positions[i].X, positions[i].Y));
            }

            if (coordinates.Count > 0 && !coordinates[0].Equals2D(coordinates[coordinates.Count - 1]))
            {
                coordinates.Add(coordinates[0].Copy());
            }

            return new LinearRingImp(Wkb.Factory.CreateLinearRing(coordinates.ToArray()));
        }

        /// <summary>
        /// The interiorRings argument is ignored in this stub, so the polygon it makes never has
        /// holes, whereas FDO's factory adds each interior ring to the polygon as a hole.
        /// </summary>
        public IPolygon CreatePolygon(ILinearRing exteriorRing, LinearRingCollection interiorRings)
        {
            // The caller passes no interior rings (the collection has no members).
            return new PolygonImp(Wkb.Factory.CreatePolygon(((LinearRingImp)exteriorRing).Ring));
        }

        public IDirectPosition CreatePositionXY(double x, double y)
        {
            return new DirectPositionImp(x, y);
        }

        public void Dispose()
        {
        }

        public byte[] GetFgf(IGeometry geometry)
        {
            return Wkb.Write(((GeometryImp)geometry).Geometry);
        }
    }

    public interface IDirectPosition : IDisposable
    {
        double X { get; }

        double Y { get; }
    }

    public interface IEnvelope : IDisposable
    {
        double MaxX { get; }

        double MaxY { get; }

        double MinX { get; }

        double MinY { get; }
    }

    public interface IGeometry : IDisposable
    {
        IEnvelope Envelope { get; }

        string Text { get; }
    }

    public interface ILinearRing : IDisposable
    {
        DirectPositionCollection Positions { get; }
    }

    public interface IPolygon : IGeometry
    {
        ILinearRing ExteriorRing { get; }
    }

    // WKB and WKT through NetTopologySuite, shared by the geometry, expression and store stand-ins.
    internal static class Wkb
    {
        internal static readonly GeometryFactory Factory = new GeometryFactory();

        internal static NetTopologySuite.Geometries.Geometry Read(byte[] wkb)
        {
            return new WKBReader().Read(wkb);
        }

        internal static byte[] Write(NetTopologySuite.Geometries.Geometry geometry)
        {
            return new WKBWriter(ByteOrder.LittleEndian, false, HasZ(geometry), false).Write(geometry);
        }

        internal static string ToText(NetTopologySuite.Geometries.Geometry geometry)
        {
            return new WKTWriter(HasZ(geometry) ? 3 : 2).Write(geometry);
        }

        internal static string ToText(byte[] wkb)
        {
            return ToText(Read(wkb));
        }

        internal static byte[] FromText(string wkt)
        {
            return Write(new WKTReader().Read(wkt));
        }

        private static bool HasZ(NetTopologySuite.Geometries.Geometry geometry)
        {
            Coordinate first = geometry.Coordinate;
            return first != null && !double.IsNaN(first.Z);
        }
    }

    internal class GeometryImp : IGeometry
    {
        internal GeometryImp(NetTopologySuite.Geometries.Geometry geometry)
        {
            this.Geometry = geometry;
        }

        internal NetTopologySuite.Geometries.Geometry Geometry { get; }

        public IEnvelope Envelope { get { return new EnvelopeImp(this.Geometry.EnvelopeInternal); } }

        public string Text { get { return Wkb.ToText(this.Geometry); } }

        internal static GeometryImp Wrap(NetTopologySuite.Geometries.Geometry geometry)
        {
            Polygon polygon = geometry as Polygon;
            return polygon != null ? new PolygonImp(polygon) : new GeometryImp(geometry);
        }

        public void Dispose()
        {
        }
    }

    internal class PolygonImp : GeometryImp, IPolygon
    {
        internal PolygonImp(Polygon polygon)
            : base(polygon)
        {
            this.ExteriorRing = new LinearRingImp(polygon.Shell);
        }

        public ILinearRing ExteriorRing { get; }
    }

    internal class LinearRingImp : ILinearRing
    {
        internal LinearRingImp(LinearRing ring)
        {
            this.Ring = ring;
        }

        private DirectPositionCollection positions;

        internal LinearRing Ring { get; }

        public DirectPositionCollection Positions
        {
            get
            {
                if (this.positions == null)
                {
                    this.positions = new DirectPositionCollection();
                    foreach (Coordinate coordinate in this.Ring.Coordinates)
                    {
                        this.positions.Add(new DirectPositionImp(coordinate.X, coordinate.Y));
                    }
                }

                return this.positions;
            }
        }

        public void Dispose()
        {
        }
    }

    internal class DirectPositionImp : IDirectPosition
    {
        internal DirectPositionImp(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public void Dispose()
        {
        }
    }

    internal class EnvelopeImp : IEnvelope
    {
        private readonly Envelope envelope;

        internal EnvelopeImp(Envelope envelope)
        {
            this.envelope = envelope;
        }

        public double MaxX { get { return this.envelope.MaxX; } }

        public double MaxY { get { return this.envelope.MaxY; } }

        public double MinX { get { return this.envelope.MinX; } }

        public double MinY { get { return this.envelope.MinY; } }

        public void Dispose()
        {
        }
    }
}
