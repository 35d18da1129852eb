// Stand-in for the data-access layer's SQLite store: reads a file's tables as the schema and converts values.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OSGeo.FDO.Common;
using OSGeo.FDO.Schema;

namespace OSGeo.FDO.Connections
{
    // One column of a table as the store sees it.
    internal sealed class SqliteColumn
    {
        internal string Name;
        internal string Default;
        internal int PrimaryKey;            // position in the primary key, 0 when not part of it
        internal bool IsInteger;            // declared exactly INTEGER
        internal DataType DataType;
        internal string GeometryWord;       // POINT, POLYGON, ... for a geometry column, else null
        internal int Length;
        internal int Precision;
        internal int Scale;
    }

    internal static class SqliteStore
    {
        internal const string SchemaName = "Default";

        internal static readonly string[] GeometryWords =
        {
            "GEOMETRY", "POINT", "LINESTRING", "POLYGON", "MULTIPOINT", "MULTILINESTRING", "MULTIPOLYGON", "GEOMETRYCOLLECTION",
        };

        internal static string Quote(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        // "Default:NAME" and "NAME" both name the table NAME.
        internal static string TableName(string className)
        {
            int colon = className.IndexOf(':');
            return colon < 0 ? className : className.Substring(colon + 1);
        }

        internal static bool TableExists(IConnectionImp connection, string table)
        {
            using (SqliteCommand command = connection.NewCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $name COLLATE NOCASE"))
            {
                command.Parameters.AddWithValue("$name", table);
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        // The user tables, in the order they were made; spatial metadata and sqlite_* are none.
        internal static List<string> Tables(IConnectionImp connection)
        {
            List<string> tables = new List<string>();
            using (SqliteCommand command = connection.NewCommand("SELECT name FROM sqlite_master WHERE type = 'table'"))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string name = reader.GetString(0);
                    if (IsClassTable(name))
                    {
                        tables.Add(name);
                    }
                }
            }
            return tables;
        }

        // Every table (or view) by its name makes a class but spatial metadata and sqlite_* ones.
        internal static bool IsClassTable(string name)
        {
            return !name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "spatial_ref_sys", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "geometry_columns", StringComparison.OrdinalIgnoreCase);
        }

        internal static List<SqliteColumn> Columns(IConnectionImp connection, string table)
        {
            List<SqliteColumn> columns = new List<SqliteColumn>();
            using (SqliteCommand command = connection.NewCommand("SELECT name, type, dflt_value, pk FROM pragma_table_info($table)"))
            {
                command.Parameters.AddWithValue("$table", table);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        SqliteColumn column = new SqliteColumn();
                        column.Name = reader.GetString(0);
                        column.Default = reader.IsDBNull(2) ? null : reader.GetString(2);
                        column.PrimaryKey = (int)reader.GetInt64(3);
                        ReadDeclaredType(reader.IsDBNull(1) ? string.Empty : reader.GetString(1), column);
                        columns.Add(column);
                    }
                }
            }
            if (columns.Count == 0)
            {
                throw new OSGeo.FDO.Common.Exception(string.Format("There is no class {0}.", table));
            }
            return columns;
        }

        // The declared type gives the data type: INTEGER Int64, INT Int32, SMALLINT Int16, REAL or
        // DOUBLE Double, FLOAT Single, DECIMAL(p,s) Decimal, BLOB, DATETIME, BOOLEAN, any other
        // (TEXT, VARCHAR(n), ...) String; a geometry word makes a geometry column.
        private static void ReadDeclaredType(string declared, SqliteColumn column)
        {
            string word = declared;
            string[] sizes = new string[0];
            int open = declared.IndexOf('(');
            if (open >= 0)
            {
                word = declared.Substring(0, open);
                sizes = declared.Substring(open + 1).TrimEnd(')', ' ').Split(',');
            }
            word = word.Trim().ToUpperInvariant();
            column.IsInteger = word == "INTEGER";
            if (Array.IndexOf(GeometryWords, word) >= 0)
            {
                column.GeometryWord = word;
                return;
            }
            switch (word)
            {
                case "INTEGER":
                case "BIGINT":
                    column.DataType = DataType.DataType_Int64;
                    break;
                case "INT":
                    column.DataType = DataType.DataType_Int32;
                    break;
                case "SMALLINT":
                    column.DataType = DataType.DataType_Int16;
                    break;
                case "REAL":
                case "DOUBLE":
                    column.DataType = DataType.DataType_Double;
                    break;
                case "FLOAT":
                    column.DataType = DataType.DataType_Single;
                    break;
                case "DECIMAL":
                case "NUMERIC":
                    column.DataType = DataType.DataType_Decimal;
                    column.Precision = Size(sizes, 0);
                    column.Scale = Size(sizes, 1);
                    break;
                case "BLOB":
                    column.DataType = DataType.DataType_BLOB;
                    break;
                case "DATETIME":
                case "DATE":
                    column.DataType = DataType.DataType_DateTime;
                    break;
                case "BOOLEAN":
                    column.DataType = DataType.DataType_Boolean;
                    break;
                default:
                    column.DataType = DataType.DataType_String;
                    column.Length = Size(sizes, 0);
                    break;
            }
        }

        private static int Size(string[] sizes, int index)
        {
            int size;
            return index < sizes.Length && int.TryParse(sizes[index].Trim(), out size) ? size : 0;
        }

        // The schema Default: a class per user table, a FeatureClass where a geometry column is.
        internal static FeatureSchemaCollection Describe(IConnectionImp connection)
        {
            Dictionary<string, string> contexts = GeometryContexts(connection);
            FeatureSchema schema = new FeatureSchema(SchemaName, null);
            foreach (string table in Tables(connection))
            {
                schema.Classes.Add(DescribeClass(connection, table, Columns(connection, table), contexts));
            }
            FeatureSchemaCollection schemas = new FeatureSchemaCollection(null);
            schemas.Add(schema);
            return schemas;
        }

        // The class of a table, from its columns as Columns reads them.
        internal static ClassDefinition DescribeClass(IConnectionImp connection, string table, List<SqliteColumn> columns, Dictionary<string, string> contexts = null)
        {
            contexts = contexts ?? GeometryContexts(connection);
            bool hasGeometry = columns.Exists(c => c.GeometryWord != null);
            ClassDefinition classDef = hasGeometry ? (ClassDefinition)new FeatureClass(table, null) : new Class(table);
            List<SqliteColumn> keys = columns.FindAll(c => c.PrimaryKey > 0);
            // An INTEGER PRIMARY KEY is the row id: SQLite generates it.
            bool autoGenerated = keys.Count == 1 && keys[0].IsInteger;
            foreach (SqliteColumn column in columns)
            {
                if (column.GeometryWord != null)
                {
                    GeometricPropertyDefinition geometry = NewGeometryProperty(column);
                    string context;
                    contexts.TryGetValue(table.ToUpperInvariant() + "\n" + column.Name.ToUpperInvariant(), out context);
                    geometry.SpatialContextAssociation = context;
                    classDef.Properties.Add(geometry);
                    FeatureClass featureClass = (FeatureClass)classDef;
                    if (featureClass.GeometryProperty == null)
                    {
                        featureClass.GeometryProperty = geometry;
                    }
                    continue;
                }
                DataPropertyDefinition property = new DataPropertyDefinition(column.Name, null);
                property.DataType = column.DataType;
                property.Length = column.Length;
                property.Precision = column.Precision;
                property.Scale = column.Scale;
                property.DefaultValue = Unquote(column.Default);
                if (column.PrimaryKey > 0 && autoGenerated)
                {
                    property.IsAutoGenerated = true;
                    property.ReadOnly = true;
                }
                classDef.Properties.Add(property);
            }
            return classDef;
        }

        private static GeometricPropertyDefinition NewGeometryProperty(SqliteColumn column)
        {
            GeometricPropertyDefinition geometry = new GeometricPropertyDefinition(column.Name, null);
            // Geometric types: 1 point, 2 curve, 4 surface.
            switch (column.GeometryWord)
            {
                case "POINT":
                    geometry.GeometryTypes = 1;
                    geometry.SpecificGeometryTypes = new[] { GeometryType.GeometryType_Point };
                    break;
                case "LINESTRING":
                    geometry.GeometryTypes = 2;
                    geometry.SpecificGeometryTypes = new[] { GeometryType.GeometryType_LineString };
                    break;
                case "POLYGON":
                    geometry.GeometryTypes = 4;
                    geometry.SpecificGeometryTypes = new[] { GeometryType.GeometryType_Polygon };
                    break;
                case "MULTILINESTRING":
                    geometry.GeometryTypes = 2;
                    geometry.SpecificGeometryTypes = new[] { GeometryType.GeometryType_MultiLineString };
                    break;
                case "MULTIPOLYGON":
                    geometry.GeometryTypes = 4;
                    geometry.SpecificGeometryTypes = new[] { GeometryType.GeometryType_MultiPolygon };
                    break;
                case "MULTIPOINT":
                    geometry.GeometryTypes = 1;
                    geometry.SpecificGeometryTypes = new[] { GeometryType.GeometryType_MultiPoint };
                    break;
                default:
                    geometry.GeometryTypes = 1 | 2 | 4;
                    geometry.SpecificGeometryTypes = new[]
                    {
                        GeometryType.GeometryType_Point, GeometryType.GeometryType_LineString, GeometryType.GeometryType_Polygon,
                        GeometryType.GeometryType_MultiPoint, GeometryType.GeometryType_MultiLineString, GeometryType.GeometryType_MultiPolygon,
                        GeometryType.GeometryType_MultiGeometry,
                    };
                    break;
            }
            return geometry;
        }

        private static string Unquote(string sqlDefault)
        {
            if (sqlDefault != null && sqlDefault.Length >= 2 && sqlDefault[0] == '\'' && sqlDefault[sqlDefault.Length - 1] == '\'')
            {
                return sqlDefault.Substring(1, sqlDefault.Length - 2).Replace("''", "'");
            }
            return sqlDefault;
        }

        // geometry_columns: "TABLE\nCOLUMN" (upper case) to the name of its spatial context (the srid).
        private static Dictionary<string, string> GeometryContexts(IConnectionImp connection)
        {
            Dictionary<string, string> contexts = new Dictionary<string, string>();
            if (!TableExists(connection, "geometry_columns"))
            {
                return contexts;
            }
            using (SqliteCommand command = connection.NewCommand("SELECT f_table_name, f_geometry_column, srid FROM geometry_columns"))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1) && !reader.IsDBNull(2))
                    {
                        contexts[reader.GetString(0).ToUpperInvariant() + "\n" + reader.GetString(1).ToUpperInvariant()] =
                            Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture);
                    }
                }
            }
            return contexts;
        }

        // The CLR value of a stored value for its column: long for integers, double, decimal,
        // string, bool, DateTime, byte[] (BLOB, geometry as WKB). A value that does not convert
        // stays as stored.
        internal static object FromStore(object stored, SqliteColumn column)
        {
            if (stored == null || stored is DBNull)
            {
                return null;
            }
            if (column == null || column.GeometryWord != null || stored is byte[])
            {
                return stored;
            }
            try
            {
                switch (column.DataType)
                {
                    case DataType.DataType_Byte:
                    case DataType.DataType_Int16:
                    case DataType.DataType_Int32:
                    case DataType.DataType_Int64:
                        return Convert.ToInt64(stored, CultureInfo.InvariantCulture);
                    case DataType.DataType_Double:
                    case DataType.DataType_Single:
                        return Convert.ToDouble(stored, CultureInfo.InvariantCulture);
                    case DataType.DataType_Decimal:
                        return Convert.ToDecimal(stored, CultureInfo.InvariantCulture);
                    case DataType.DataType_Boolean:
                        string text = stored as string;
                        return text != null ? (text == "1" || bool.Parse(text)) : Convert.ToInt64(stored) != 0;
                    case DataType.DataType_DateTime:
                        return stored is string ? DateTime.Parse((string)stored, CultureInfo.InvariantCulture) : stored;
                    case DataType.DataType_String:
                        return Convert.ToString(stored, CultureInfo.InvariantCulture);
                    default:
                        return stored;
                }
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (InvalidCastException)
            {
                return stored;
            }
            catch (OverflowException)
            {
                return stored;
            }
        }

        // The value to hand to SQLite as a parameter.
        internal static object ToStore(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is DateTime)
            {
                return OSGeo.FDO.Expression.DateTimeValue.Text((DateTime)value);
            }
            return value;
        }
    }
}
