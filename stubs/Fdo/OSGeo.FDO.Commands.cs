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
        private readonly ValueExpression value;

        internal PropertyValue(string name, ValueExpression value)
        {
            this.Name = name;
            this.value = value;
        }

        internal string Name { get; private set; }

        public ValueExpression Value { get { return this.value; } }

        public void Dispose()
        {
        }
    }

    public class PropertyValueCollection : IDisposable
    {
        private readonly List<PropertyValue> items = new List<PropertyValue>();

        internal void Add(PropertyValue value)
        {
            this.items.Add(value);
        }

        // The value of the named property (without case), or null.
        public PropertyValue FindItem(string name)
        {
            return this.items.Find(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
        }
    }
}
