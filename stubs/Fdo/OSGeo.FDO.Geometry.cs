// Stand-in for the outside namespace OSGeo.FDO.Geometry.
using System;
using System.Collections.Generic;

namespace OSGeo.FDO.Geometry
{
    public class DirectPositionCollection
    {
        public DirectPositionCollection()
        {
        }

        public int Count { get { throw new NotSupportedException(); } }

        public IDirectPosition this[int index] { get { throw new NotSupportedException(); } }

        public void Add(IDirectPosition value)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }
    }

    public class LinearRingCollection
    {
    }

    public class FgfGeometryFactory : IDisposable
    {
        public FgfGeometryFactory()
        {
        }

        public IGeometry CreateGeometryFromFgf(byte[] fgf)
        {
            throw new NotSupportedException();
        }

        public ILinearRing CreateLinearRing(DirectPositionCollection positions)
        {
            throw new NotSupportedException();
        }

        public IPolygon CreatePolygon(ILinearRing exteriorRing, LinearRingCollection interiorRings)
        {
            throw new NotSupportedException();
        }

        public IDirectPosition CreatePositionXY(double x, double y)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }

        public byte[] GetFgf(IGeometry geometry)
        {
            throw new NotSupportedException();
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
}
