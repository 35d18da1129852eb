// Stand-in for the outside namespace OSGeo.FDO.Commands.Feature.
using System;
using System.Collections.Generic;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Schema;

namespace OSGeo.FDO.Commands.Feature
{
    public interface IDataReader : IReader
    {

    }

    public interface IFeatureReader : IReader
    {
        ClassDefinition GetClassDefinition();

        byte[] GetGeometry(string name);
    }

    public interface IReader : IDisposable
    {
        void Close();

        double GetDouble(string name);

        short GetInt16(string name);

        int GetInt32(string name);

        long GetInt64(string name);

        float GetSingle(string name);

        string GetString(string name);

        bool IsNull(string name);

        bool ReadNext();
    }

    public interface ISelect : ICommand
    {
        Identifier FeatureClassName { set; }

        int FetchSize { set; }

        OSGeo.FDO.Filter.Filter Filter { set; }

        IdentifierCollection PropertyNames { get; }

        IFeatureReader Execute();

        void SetFeatureClassName(string value);
    }

    public interface ISelectAggregates : ICommand
    {
        bool Distinct { set; }

        IdentifierCollection PropertyNames { get; }

        IDataReader Execute();

        void SetFeatureClassName(string value);
    }
}
