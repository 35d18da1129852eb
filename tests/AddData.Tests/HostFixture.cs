using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Map.IM.Forms;
using Microsoft.Data.Sqlite;
using NetTopologySuite.IO;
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
            using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }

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

        /// <summary>The rows the query gives on the file, each as its column values.</summary>
        public static List<object[]> Query(string path, string sql)
        {
            var rows = new List<object[]>();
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
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                }
            }

            return rows;
        }

        /// <summary>A geometry as an SQL blob literal of its WKB, for scripts.</summary>
        public static string Wkb(string wkt)
        {
            return "X'" + Convert.ToHexString(new WKBWriter().Write(new WKTReader().Read(wkt))) + "'";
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
