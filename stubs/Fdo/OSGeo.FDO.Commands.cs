// Stand-in for the outside namespace OSGeo.FDO.Commands.
using System;
using System.Collections.Generic;
using OSGeo.FDO.Expression;

namespace OSGeo.FDO.Commands
{
    /// <summary>
    /// Only four command types exist here, where FDO lists many more, such as inserts, updates and
    /// deletes, so a connection builds nothing else.
    /// </summary>
    public enum CommandType
    {
        CommandType_DescribeSchema,
        CommandType_GetSpatialContexts,
        CommandType_Select,
        CommandType_SelectAggregates,
        DescribeSchema = CommandType_DescribeSchema,
        Select = CommandType_Select,
    }

    public interface ICommand : IDisposable
    {

    }

    public class IdentifierCollection
    {
        internal readonly List<Identifier> Items = new List<Identifier>();

        public void Add(Identifier value)
        {
            this.Items.Add(value);
        }
    }

    public class PropertyValue : IDisposable
    {
        internal PropertyValue(string name, ValueExpression value)
        {
            this.Name = name;
            this.Value = value;
        }

        internal string Name { get; private set; }

        public ValueExpression Value { get; private set; }

        public void Dispose()
        {
        }
    }

    public class PropertyValueCollection : IDisposable
    {
        internal readonly List<PropertyValue> Items = new List<PropertyValue>();

        internal void Add(PropertyValue value)
        {
            this.Items.Add(value);
        }

        // The value of the property with that name (without case), or null when there is none.
        public PropertyValue FindItem(string name)
        {
            return this.Items.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
        }
    }
}
