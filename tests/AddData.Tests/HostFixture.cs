using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Gis.Map.Platform.SyncService;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.Forms;
using Microsoft.Data.Sqlite;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Filter;
using Xunit;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    /// <summary>
    /// The host's part for the tests: SQLite files made from scripts in a temp folder, and
    /// industry-model files opened as the active document with the plug-in loaded as the host
    /// loads it. Tests that use it join the "Host" collection, so they run one after another.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        private static readonly ResourceManager Messages = new ResourceManager("Autodesk.Map.IM.Exchange.AddData.Properties.Resources", typeof(AddDataManager).Assembly);

        private readonly string folder = Path.Combine(Path.GetTempPath(), "AddDataTests-" + Guid.NewGuid().ToString("N"));

        private int fileCount;

        public HostFixture()
        {
            Directory.CreateDirectory(this.folder);
        }

        /// <summary>A new SQLite file made from the script.</summary>
        public string CreateFile(string sql, string extension = ".sqlite")
        {
            string path = Path.Combine(this.folder, "file" + (++this.fileCount) + extension);
            Execute(path, sql);
            return path;
        }

        /// <summary>
        /// Opens an industry-model file made from the script as the active document and loads the
        /// plug-in into it (its DocumentPlugIn and MapCommands), as the host does.
        /// </summary>
        public Document OpenDocument(string sql)
        {
            Document document = Application.OpenDocument(this.CreateFile(sql));
            document.LoadPlugIns(typeof(AddDataManager).Assembly);
            return document;
        }

        /// <summary>Another industry-model file made from the script, opened as the host opens a database.</summary>
        public TBConnection OpenDatabase(string sql)
        {
            return Application.OpenDatabase(this.CreateFile(sql));
        }

        /// <summary>A GIS file source over a new file made from the script, with the class mappings.</summary>
        public GisFileSource GisFile(string sql, params MappingClass[] classes)
        {
            var source = new GisFileSource();
            Assert.True(source.ValidateAndInitialize(this.CreateFile(sql)));
            source.SchemaMapping = MapSchema("Default", classes);
            return source;
        }

        /// <summary>Runs the script on the SQLite file.</summary>
        public static void Execute(string path, string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>The first column of each row the query gives on the file.</summary>
        public static object[] Rows(string path, string sql)
        {
            var rows = new List<object>();
            using (var connection = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(reader.GetValue(0));
                        }
                    }
                }
            }

            return rows.ToArray();
        }

        /// <summary>The first column of each row the query gives on the document's file.</summary>
        public static object[] Rows(Document document, string sql)
        {
            return Rows(FilePath(document.Connection), sql);
        }

        /// <summary>The path of the industry-model file the connection is open on.</summary>
        public static string FilePath(TBConnection connection)
        {
            return connection.Identifier.SafeConnectionString;
        }

        /// <summary>The number of features the reader gives.</summary>
        public static int Count(ISyncFeatureReader reader)
        {
            int count = 0;
            while (reader.ReadNext())
            {
                count++;
            }

            return count;
        }

        /// <summary>A manager that imports the sources into the active document.</summary>
        public static AddDataManager Manager(params IAddDataSource[] sources)
        {
            return Manager(new CurrentTBDatabaseTarget(), sources);
        }

        public static AddDataManager Manager(CurrentTBDatabaseTarget target, params IAddDataSource[] sources)
        {
            var manager = new AddDataManager { DataTarget = target };
            manager.DataSources.AddRange(sources);
            return manager;
        }

        /// <summary>A geometry as an SQL blob literal of its WKB, for scripts.</summary>
        public static string Wkb(string wkt)
        {
            return "X'" + Convert.ToHexString(OSGeo.FDO.Geometry.Wkb.FromText(wkt)) + "'";
        }

        /// <summary>A spatial_ref_sys table holding the EPSG system, for scripts.</summary>
        public static string SystemSql(int epsg)
        {
            return "CREATE TABLE spatial_ref_sys (srid INTEGER PRIMARY KEY, srtext TEXT); INSERT INTO spatial_ref_sys VALUES ("
                + epsg + ", '" + CoordSysUtil.ConvertEpsgCodeToWkt(epsg) + "');";
        }

        /// <summary>The plug-in's message of that name, as its log writes it.</summary>
        public static string Text(string name)
        {
            return Messages.GetString(name);
        }

        /// <summary>A mapping from the source schema to the industry model, with the classes.</summary>
        public static MappingSchema MapSchema(string sourceSchema, params MappingClass[] classes)
        {
            var schema = new MappingSchema { SourceSchemaName = sourceSchema, TargetSchemaName = "IndustryModelSchema" };
            foreach (MappingClass mappingClass in classes)
            {
                schema.MappingClasses.Add(mappingClass);
            }

            return schema;
        }

        /// <summary>A mapping of a source class to a target class, with an optional filter.</summary>
        public static MappingClass MapClass(string source, string target, string filter, params MappingProperty[] properties)
        {
            var mappingClass = new MappingClass { SourceClassName = source, TargetClassName = target, Filter = filter == null ? null : Filter.Parse(filter) };
            foreach (MappingProperty property in properties)
            {
                mappingClass.MappingProperties.Add(property);
            }

            return mappingClass;
        }

        /// <summary>A target property from a source property.</summary>
        public static MappingProperty P(string target, string source)
        {
            return new MappingProperty { TargetPropertyName = target, SourcePropertyName = source };
        }

        /// <summary>A target property from an expression.</summary>
        public static MappingProperty E(string target, string expression)
        {
            return new MappingProperty { TargetPropertyName = target, Expression = Expression.Parse(expression) };
        }

        /// <summary>A target property with a default value.</summary>
        public static MappingProperty D(string target, object value)
        {
            return new MappingProperty { TargetPropertyName = target, DefaultValue = value };
        }

        public void Dispose()
        {
            foreach (Document document in new List<Document>(Application.Active == null ? new Document[0] : Application.Active.Documents))
            {
                document.Close();
            }

            try
            {
                Directory.Delete(this.folder, true);
            }
            catch (IOException)
            {
                // A file still held open stays in the temp folder.
            }
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
