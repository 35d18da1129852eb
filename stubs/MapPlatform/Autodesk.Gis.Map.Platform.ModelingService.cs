// Stand-in for the outside namespace Autodesk.Gis.Map.Platform.ModelingService.
using System;
using System.Collections.Generic;
using OSGeo.FDO.Schema;

namespace Autodesk.Gis.Map.Platform.ModelingService
{
    public static class ClassFactory
    {
        public static IModelingService GetModelingServiceInstance()
        {
            throw new NotSupportedException();
        }
    }

    public interface IConnection : OSGeo.FDO.Connections.IConnection
    {
        ISchemaCollection SchemaCollection { get; }
    }

    public interface IModelingService
    {
        Autodesk.Gis.Map.Platform.ModelingService.IConnection FindConnection(OSGeo.FDO.Connections.IConnection fdoConnection);

        void RemoveConnection(Autodesk.Gis.Map.Platform.ModelingService.IConnection connection);
    }

    public interface IMsClass
    {
        bool LogicalClass { get; }

        string GetOriginalPropertyName(string propertyName);

        string GetPropertyNameByFullFdoName(string featureClassName, string columnName);
    }

    public interface IMsClassCollection
    {
        IMsClass FindItem(string name);
    }

    public interface ISchema
    {
        IMsClassCollection ClassCollection { get; }
    }

    public interface ISchemaCollection
    {
        ISchema this[string name] { get; }
    }
}
