// Stand-in for the outside namespace OSGeo.FDO.Commands.
using System;
using System.Collections.Generic;
using OSGeo.FDO.Expression;

namespace OSGeo.FDO.Commands
{
    public enum CommandType
    {
        CommandType_DescribeSchema,
        CommandType_GetSpatialContexts,
        CommandType_Select,
        CommandType_SelectAggregates,
        DescribeSchema,
        Select,
    }

    public interface ICommand : IDisposable
    {

    }

    public class IdentifierCollection
    {
        public void Add(Identifier value)
        {
            throw new NotSupportedException();
        }
    }

    public class PropertyValue : IDisposable
    {
        public ValueExpression Value { get { throw new NotSupportedException(); } }

        public void Dispose()
        {
        }
    }

    public class PropertyValueCollection : IDisposable
    {
        public PropertyValue FindItem(string name)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }
    }
}
