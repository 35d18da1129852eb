// Stand-in for the outside namespace OSGeo.FDO.Commands.SpatialContext.
using System;
using System.Collections.Generic;

namespace OSGeo.FDO.Commands.SpatialContext
{
    public interface IGetSpatialContexts : ICommand
    {
        bool ActiveOnly { set; }

        ISpatialContextReader Execute();
    }

    public interface ISpatialContextReader : IDisposable
    {
        string GetCoordinateSystem();

        string GetCoordinateSystemWkt();

        string GetDescription();

        byte[] GetExtent();

        SpatialContextExtentType GetExtentType();

        string GetName();

        double GetXYTolerance();

        double GetZTolerance();

        bool IsActive();

        bool ReadNext();
    }

    public enum SpatialContextExtentType
    {
        SpatialContextExtentType_Static,
    }
}
