// Stand-in for the outside namespace OSGeo.FDO.Commands.Feature.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Schema;

namespace OSGeo.FDO.Commands.Feature
{
    /// <summary>
    /// Select and SelectAggregates are served from the stub's SQLite store. Each reads a whole
    /// table through IConnectionImp.ReadRowIds, applies any filter in memory, and hands the rows it
    /// keeps to a RowReader. That reader holds them all and converts each value to the width asked
    /// for. In FDO the fetch size only hints how many rows a provider fetches at a time, but here
    /// FetchSize caps the rows returned. SelectAggregates takes plain property names only, with no
    /// filter, grouping, ordering or computed expressions. It gives every value of those columns,
    /// or each combination once when Distinct is set.
    /// </summary>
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

    // Reads the rows of a class (plain or qualified name) that pass the filter; with property
    // names, just those properties. The reader's class definition holds the properties read.
    internal sealed class SelectCommand : ISelect
    {
        private readonly IConnectionImp connection;
        private string className;
        private int fetchSize;
        private OSGeo.FDO.Filter.Filter filter;

        internal SelectCommand(IConnectionImp connection)
        {
            this.connection = connection;
            this.PropertyNames = new IdentifierCollection();
        }

        public Identifier FeatureClassName { set { this.className = value.Text; } }

        // At most this many rows are read (the caller's limit); 0 reads all.
        public int FetchSize { set { this.fetchSize = value; } }

        public OSGeo.FDO.Filter.Filter Filter { set { this.filter = value; } }

        public IdentifierCollection PropertyNames { get; private set; }

        public void SetFeatureClassName(string value)
        {
            this.className = value;
        }

        public IFeatureReader Execute()
        {
            string table = SqliteStore.TableName(this.className);
            List<SqliteColumn> columns = SqliteStore.Columns(this.connection, table);
            ClassDefinition full = SqliteStore.DescribeClass(this.connection, table, columns);
            ClassDefinition selected = full;
            if (this.PropertyNames.Items.Count > 0)
            {
                // Readers of the definition take just its properties, so a plain class holds them.
                selected = new Class(full.Name);
                foreach (Identifier name in this.PropertyNames.Items)
                {
                    selected.Properties.Add(full.Properties[name.Text]);
                }
            }
            IEnumerable<Dictionary<string, object>> rows = this.connection.ReadRowIds(table, this.filter, columns: columns).Select(r => r.Value);
            if (this.fetchSize > 0)
            {
                rows = rows.Take(this.fetchSize);
            }
            List<Dictionary<string, object>> projected = rows.Select(row =>
            {
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyDefinition property in selected.Properties)
                {
                    values[property.Name] = row[property.Name];
                }
                return values;
            }).ToList();
            return new RowReader(projected, selected);
        }

        public void Dispose()
        {
        }
    }

    // Reads the values of the given properties (all when none is given); with Distinct each
    // combination of values once.
    internal sealed class SelectAggregatesCommand : ISelectAggregates
    {
        private readonly IConnectionImp connection;
        private string className;
        private bool distinct;

        internal SelectAggregatesCommand(IConnectionImp connection)
        {
            this.connection = connection;
            this.PropertyNames = new IdentifierCollection();
        }

        public bool Distinct { set { this.distinct = value; } }

        public IdentifierCollection PropertyNames { get; private set; }

        public void SetFeatureClassName(string value)
        {
            this.className = value;
        }

        public IDataReader Execute()
        {
            List<string> names = this.PropertyNames.Items.Select(i => i.Text).ToList();
            List<Dictionary<string, object>> rows = this.connection
                .ReadRowIds(SqliteStore.TableName(this.className), null, names, this.distinct)
                .Select(r => r.Value).ToList();
            return new RowReader(rows, null);
        }

        public void Dispose()
        {
        }
    }

    // A reader over rows already read; numbers are converted to the width asked for.
    internal sealed class RowReader : IFeatureReader, IDataReader
    {
        private List<Dictionary<string, object>> rows;
        private readonly ClassDefinition classDefinition;
        private int index = -1;

        internal RowReader(List<Dictionary<string, object>> rows, ClassDefinition classDefinition)
        {
            this.rows = rows;
            this.classDefinition = classDefinition;
        }

        public ClassDefinition GetClassDefinition()
        {
            return this.classDefinition;
        }

        public bool ReadNext()
        {
            if (this.rows == null || this.index >= this.rows.Count)
            {
                return false;
            }
            this.index++;
            return this.index < this.rows.Count;
        }

        private object Value(string name)
        {
            if (this.rows == null || this.index < 0 || this.index >= this.rows.Count)
            {
                throw new InvalidOperationException("No row has been read.");
            }
            object value;
            if (!this.rows[this.index].TryGetValue(name, out value))
            {
                throw new ArgumentException(string.Format("The property {0} was not read.", name));
            }
            return value;
        }

        private object NotNull(string name)
        {
            object value = Value(name);
            if (value == null)
            {
                throw new InvalidOperationException(string.Format("The property {0} is null.", name));
            }
            return value;
        }

        public bool IsNull(string name)
        {
            return Value(name) == null;
        }

        public string GetString(string name)
        {
            return Convert.ToString(NotNull(name), CultureInfo.InvariantCulture);
        }

        public short GetInt16(string name)
        {
            return Convert.ToInt16(NotNull(name), CultureInfo.InvariantCulture);
        }

        public int GetInt32(string name)
        {
            return Convert.ToInt32(NotNull(name), CultureInfo.InvariantCulture);
        }

        public long GetInt64(string name)
        {
            return Convert.ToInt64(NotNull(name), CultureInfo.InvariantCulture);
        }

        public double GetDouble(string name)
        {
            return Convert.ToDouble(NotNull(name), CultureInfo.InvariantCulture);
        }

        public float GetSingle(string name)
        {
            return Convert.ToSingle(NotNull(name), CultureInfo.InvariantCulture);
        }

        public byte[] GetGeometry(string name)
        {
            return (byte[])NotNull(name);
        }

        public void Close()
        {
            this.rows = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
