// Stand-in helper for Autodesk.Map.IM.Data: reads the classes of an industry-model SQLite file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Gis.Map.SpatialReferenceMgd;
using Microsoft.Data.Sqlite;
using OSGeo.FDO.Connections;

namespace Autodesk.Map.IM.Data
{
    internal static class IndustryModelFile
    {
        // A class per table or view: its columns, its type from the geometry column, its foreign
        // keys, and the `<CLASS>_MODEL` class (with MODEL_NAME) that holds its models.
        internal static FeatureClassCollection ReadFeatureClasses(TBConnection connection, IConnectionImp store)
        {
            FeatureClassCollection classes = new FeatureClassCollection();
            long id = 0;
            foreach (object[] table in Query(store, "SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') ORDER BY rowid", null))
            {
                string name = (string)table[0];
                if (!SqliteStore.IsClassTable(name))
                {
                    continue;
                }

                FeatureClass featureClass = new FeatureClass(connection, name, ++id, (string)table[1] == "table");
                foreach (object[] column in Query(store, "SELECT name, type, pk FROM pragma_table_info($table)", name))
                {
                    string declaredType = ((column[1] as string) ?? string.Empty).Trim().ToUpperInvariant();
                    Attribute attribute = NewAttribute((string)column[0], declaredType);
                    featureClass.Attributes.Add(attribute);
                    if (attribute.Type == DataType.Geometry && featureClass.Type == FeatureClassType.Attribute)
                    {
                        featureClass.Type = GetClassType(declaredType);
                    }

                    if (Convert.ToInt64(column[2], CultureInfo.InvariantCulture) == 1)
                    {
                        featureClass.KeyColumn = attribute.Name;
                    }
                }

                classes.Add(featureClass);
            }

            Dictionary<string, Domain> domains = new Dictionary<string, Domain>(StringComparer.OrdinalIgnoreCase);
            foreach (FeatureClass featureClass in classes)
            {
                foreach (object[] key in Query(store, "SELECT \"table\", \"from\", \"to\" FROM pragma_foreign_key_list($table)", featureClass.Name))
                {
                    FeatureClass parent = classes.Get((string)key[0]);
                    string parentColumn = (key[2] as string) ?? (parent == null ? null : parent.KeyColumn);
                    Domain domain = null;
                    if (IsDomainTable(parent) && !domains.TryGetValue(parent.Name, out domain))
                    {
                        domain = new Domain(connection, parent.Name);
                        domains.Add(parent.Name, domain);
                    }

                    featureClass.AddParentRelation(new Relation(featureClass.Name, (string)key[1], parentColumn, domain));
                }

                FeatureClass model = classes.Get(featureClass.Name + "_MODEL");
                if (model != null && model.Attributes.Contains("MODEL_NAME"))
                {
                    featureClass.ModelFeatureClass = model;
                    model.IsModelFeatureClass = true;
                }
            }

            return classes;
        }

        // The first coordinate system of spatial_ref_sys(srid, srtext): named by its code in the
        // coordinate system dictionary (found by its WKT, else by the srid as EPSG number), else
        // by its srid.
        internal static CoordinateSystem ReadDefaultCoordinateSystem(IConnectionImp store)
        {
            if (!SqliteStore.TableExists(store, "spatial_ref_sys"))
            {
                return null;
            }

            List<object[]> rows = Query(store, "SELECT srid, srtext FROM spatial_ref_sys ORDER BY srid LIMIT 1", null);
            if (rows.Count == 0)
            {
                return null;
            }

            string srid = Convert.ToString(rows[0][0], CultureInfo.InvariantCulture);
            string wkt = rows[0][1] as string;
            string code = string.IsNullOrEmpty(wkt) ? string.Empty : CoordinateSystemUtility.WktToAdskId(wkt);
            if (string.IsNullOrEmpty(code))
            {
                code = CoordinateSystemUtility.ToAdskId(srid);
            }

            return new CoordinateSystem(string.IsNullOrEmpty(code) ? srid : code, wkt);
        }

        // A domain table is named `*_TBL` and has the ID and VALUE columns.
        private static bool IsDomainTable(FeatureClass featureClass)
        {
            return featureClass != null && featureClass.Name.EndsWith("_TBL", StringComparison.OrdinalIgnoreCase)
                && featureClass.Attributes.Contains("ID") && featureClass.Attributes.Contains("VALUE");
        }

        // INTEGER-like: Int64; REAL, DOUBLE, FLOAT, DECIMAL(p,s), NUMERIC: Double; BLOB: Binary;
        // DATE...: DateTime; BOOLEAN: Boolean; a geometry word: Geometry; anything else a String
        // of the declared length.
        private static Attribute NewAttribute(string name, string declaredType)
        {
            string type = declaredType;
            int size = 0;
            int scale = 0;
            int open = type.IndexOf('(');
            if (open >= 0)
            {
                string[] sizes = type.Substring(open + 1).TrimEnd(')', ' ').Split(',');
                int.TryParse(sizes[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                if (sizes.Length > 1)
                {
                    int.TryParse(sizes[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out scale);
                }

                type = type.Substring(0, open).Trim();
            }

            if (SqliteStore.GeometryWords.Contains(type))
            {
                return new Attribute(name, DataType.Geometry, 0, 0, 0);
            }

            if (type.Contains("INT"))
            {
                return new Attribute(name, DataType.Int64, 0, 0, 0);
            }

            if (type == "REAL" || type.StartsWith("DOUBLE", StringComparison.Ordinal) || type == "FLOAT" || type == "DECIMAL" || type == "NUMERIC" || type == "NUMBER")
            {
                return new Attribute(name, DataType.Double, 0, size, scale);
            }

            if (type == "BLOB")
            {
                return new Attribute(name, DataType.Binary, 0, 0, 0);
            }

            if (type.StartsWith("DATE", StringComparison.Ordinal) || type == "TIMESTAMP")
            {
                return new Attribute(name, DataType.DateTime, 0, 0, 0);
            }

            if (type.StartsWith("BOOL", StringComparison.Ordinal))
            {
                return new Attribute(name, DataType.Boolean, 0, 0, 0);
            }

            return new Attribute(name, DataType.String, size, 0, 0);
        }

        private static FeatureClassType GetClassType(string declaredType)
        {
            switch (declaredType)
            {
                case "POINT":
                    return FeatureClassType.Point;
                case "LINESTRING":
                    return FeatureClassType.Line;
                case "POLYGON":
                    return FeatureClassType.Polygon;
                case "MULTILINESTRING":
                    return FeatureClassType.CompoundLine;
                case "MULTIPOLYGON":
                    return FeatureClassType.CompoundPolygon;
                default:
                    return FeatureClassType.Collection;
            }
        }

        private static List<object[]> Query(IConnectionImp store, string sql, string table)
        {
            using (SqliteCommand command = store.NewCommand(sql))
            {
                if (table != null)
                {
                    command.Parameters.AddWithValue("$table", table);
                }

                List<object[]> rows = new List<object[]>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }

                        rows.Add(row);
                    }
                }

                return rows;
            }
        }
    }
}
