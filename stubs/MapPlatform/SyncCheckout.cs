// Stand-in part of the sync engine (Autodesk.Gis.Map.Platform.SyncService): the checkout table and row access.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OSGeo.FDO.Connections;

namespace Autodesk.Gis.Map.Platform.SyncService
{
    // One extracted feature: its source and target class and identity, and both rows' values at the
    // extract (or at the last merge back). Id 0 is a target row new since the extract, not recorded.
    internal class CheckoutRecord
    {
        internal long Id { get; set; }

        internal string SourceStore { get; set; }

        internal string SourceClass { get; set; }

        internal long SourceId { get; set; }

        internal string TargetClass { get; set; }

        internal long TargetId { get; set; }

        internal string SourceValues { get; set; }

        internal string TargetValues { get; set; }
    }

    // The checkout table TB_CHECKOUT of the target store, read and written with plain SQL.
    internal static class SyncCheckout
    {
        private const string Columns = "\"SOURCE_STORE\", \"SOURCE_CLASS\", \"SOURCE_ID\", \"TARGET_CLASS\", \"TARGET_ID\", \"SOURCE_VALUES\", \"TARGET_VALUES\"";

        internal static void Create(IConnectionImp store)
        {
            using (SqliteCommand command = store.NewCommand("CREATE TABLE IF NOT EXISTS \"TB_CHECKOUT\" (\"ID\" INTEGER PRIMARY KEY, " +
                "\"SOURCE_STORE\" TEXT, \"SOURCE_CLASS\" TEXT, \"SOURCE_ID\" INTEGER, \"TARGET_CLASS\" TEXT, \"TARGET_ID\" INTEGER, " +
                "\"SOURCE_VALUES\" TEXT, \"TARGET_VALUES\" TEXT)"))
            {
                command.ExecuteNonQuery();
            }
        }

        // The records of one source store, or of all when sourceStore is null; none without the table.
        internal static List<CheckoutRecord> Read(IConnectionImp store, string sourceStore)
        {
            List<CheckoutRecord> records = new List<CheckoutRecord>();
            if (!SqliteStore.TableExists(store, "TB_CHECKOUT"))
            {
                return records;
            }

            using (SqliteCommand command = store.NewCommand("SELECT \"ID\", " + Columns + " FROM \"TB_CHECKOUT\" " +
                "WHERE $store IS NULL OR \"SOURCE_STORE\" = $store ORDER BY \"ID\""))
            {
                command.Parameters.AddWithValue("$store", (object)sourceStore ?? DBNull.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        records.Add(new CheckoutRecord
                        {
                            Id = reader.GetInt64(0),
                            SourceStore = reader.GetString(1),
                            SourceClass = reader.GetString(2),
                            SourceId = reader.GetInt64(3),
                            TargetClass = reader.GetString(4),
                            TargetId = reader.GetInt64(5),
                            SourceValues = reader.IsDBNull(6) ? null : reader.GetString(6),
                            TargetValues = reader.IsDBNull(7) ? null : reader.GetString(7),
                        });
                    }
                }
            }
            return records;
        }

        // Adds the record, or renews it when it is already in the table.
        internal static void Write(IConnectionImp store, CheckoutRecord record)
        {
            string sql = record.Id == 0
                ? "INSERT INTO \"TB_CHECKOUT\" (" + Columns + ") VALUES ($store, $sourceClass, $sourceId, $targetClass, $targetId, $sourceValues, $targetValues)"
                : "UPDATE \"TB_CHECKOUT\" SET (" + Columns + ") = ($store, $sourceClass, $sourceId, $targetClass, $targetId, $sourceValues, $targetValues) WHERE \"ID\" = $id";
            using (SqliteCommand command = store.NewCommand(sql))
            {
                command.Parameters.AddWithValue("$id", record.Id);
                command.Parameters.AddWithValue("$store", record.SourceStore);
                command.Parameters.AddWithValue("$sourceClass", record.SourceClass);
                command.Parameters.AddWithValue("$sourceId", record.SourceId);
                command.Parameters.AddWithValue("$targetClass", record.TargetClass);
                command.Parameters.AddWithValue("$targetId", record.TargetId);
                command.Parameters.AddWithValue("$sourceValues", (object)record.SourceValues ?? DBNull.Value);
                command.Parameters.AddWithValue("$targetValues", (object)record.TargetValues ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
            if (record.Id == 0)
            {
                using (SqliteCommand command = store.NewCommand("SELECT last_insert_rowid()"))
                {
                    record.Id = (long)command.ExecuteScalar();
                }
            }
        }

        // The values of a row as text, for comparing it with the same row later; null for no row.
        internal static string Snapshot(IDictionary<string, object> row)
        {
            if (row == null)
            {
                return null;
            }
            SortedDictionary<string, object> sorted = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> pair in row)
            {
                sorted[pair.Key] = pair.Value;
            }
            return JsonSerializer.Serialize(sorted);
        }

        // The name of the identity column of a class (its table's primary key).
        internal static string IdentityName(IConnectionImp store, string className)
        {
            using (SqliteCommand command = store.NewCommand("SELECT name FROM pragma_table_info($table) WHERE pk > 0"))
            {
                command.Parameters.AddWithValue("$table", className);
                object name = command.ExecuteScalar();
                if (name == null)
                {
                    throw new InvalidOperationException(string.Format("Class {0} has no identity.", className));
                }
                return (string)name;
            }
        }
    }

    // The rows of a store's classes by identity, each class read once.
    internal class SyncRows
    {
        private readonly IConnectionImp store;
        private readonly Dictionary<string, Dictionary<long, Dictionary<string, object>>> classes =
            new Dictionary<string, Dictionary<long, Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);

        internal SyncRows(IConnectionImp store)
        {
            this.store = store;
        }

        internal Dictionary<long, Dictionary<string, object>> All(string className)
        {
            Dictionary<long, Dictionary<string, object>> rows;
            if (!this.classes.TryGetValue(className, out rows))
            {
                string identity = SyncCheckout.IdentityName(this.store, className);
                rows = new Dictionary<long, Dictionary<string, object>>();
                foreach (Dictionary<string, object> row in this.store.ReadRows(className, null))
                {
                    rows[Convert.ToInt64(row[identity])] = row;
                }
                this.classes[className] = rows;
            }
            return rows;
        }

        internal Dictionary<string, object> Get(string className, long id)
        {
            Dictionary<string, object> row;
            return this.All(className).TryGetValue(id, out row) ? row : null;
        }
    }
}
