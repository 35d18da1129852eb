// Stand-in for the outside namespace OSGeo.FDO.Commands.SpatialContext.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OSGeo.FDO.Connections;

namespace OSGeo.FDO.Commands.SpatialContext
{
    /// <summary>
    /// Spatial contexts come from the store's spatial_ref_sys rows, read all at once into a list
    /// that the reader walks, and there are none when that table is missing. Where FDO reports each
    /// context's own values, this reader gives fixed ones: an empty description, no extent, zero
    /// tolerances and a static extent type. The first context by srid counts as the active one, and
    /// ActiveOnly keeps just that one.
    /// </summary>
    public interface IGetSpatialContexts : ICommand
    {
        bool ActiveOnly { set; }

        ISpatialContextReader Execute();
    }

    public interface ISpatialContextReader : IDisposable
    {
        string GetCoordinateSystem();

        string GetCoordinateSystemWkt();

        string GetDescription();

        byte[] GetExtent();

        SpatialContextExtentType GetExtentType();

        string GetName();

        double GetXYTolerance();

        double GetZTolerance();

        bool IsActive();

        bool ReadNext();
    }

    public enum SpatialContextExtentType
    {
        SpatialContextExtentType_Static,
    }

    // The spatial contexts are the rows of spatial_ref_sys(srid, srtext[, auth_name, auth_srid]),
    // by srid, each named by its srid; the first is the active one.
    internal sealed class GetSpatialContextsCommand : IGetSpatialContexts
    {
        private readonly IConnectionImp connection;
        private bool activeOnly;

        internal GetSpatialContextsCommand(IConnectionImp connection)
        {
            this.connection = connection;
        }

        public bool ActiveOnly { set { this.activeOnly = value; } }

        public ISpatialContextReader Execute()
        {
            List<string[]> contexts = new List<string[]>();
            if (SqliteStore.TableExists(this.connection, "spatial_ref_sys"))
            {
                using (SqliteCommand command = this.connection.NewCommand("SELECT * FROM spatial_ref_sys ORDER BY srid"))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read() && !(this.activeOnly && contexts.Count == 1))
                    {
                        Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                        }
                        string srid = row["srid"];
                        string authName, authSrid, wkt;
                        row.TryGetValue("auth_name", out authName);
                        row.TryGetValue("auth_srid", out authSrid);
                        row.TryGetValue("srtext", out wkt);
                        // The coordinate system is the authority's code when the row gives one
                        // (EPSG:4326), else the srid, which callers read as an EPSG number.
                        string coordinateSystem = authName != null && authSrid != null ? authName + ":" + authSrid : srid;
                        contexts.Add(new[] { srid, coordinateSystem, wkt ?? string.Empty });
                    }
                }
            }
            return new SpatialContextReader(contexts);
        }

        public void Dispose()
        {
        }
    }

    internal sealed class SpatialContextReader : ISpatialContextReader
    {
        private readonly List<string[]> contexts;
        private int index = -1;

        internal SpatialContextReader(List<string[]> contexts)
        {
            this.contexts = contexts;
        }

        private string[] Current
        {
            get
            {
                if (this.index < 0 || this.index >= this.contexts.Count)
                {
                    throw new InvalidOperationException("No spatial context has been read.");
                }
                return this.contexts[this.index];
            }
        }

        public bool ReadNext()
        {
            if (this.index < this.contexts.Count)
            {
                this.index++;
            }
            return this.index < this.contexts.Count;
        }

        public string GetName()
        {
            return this.Current[0];
        }

        public string GetCoordinateSystem()
        {
            return this.Current[1];
        }

        public string GetCoordinateSystemWkt()
        {
            return this.Current[2];
        }

        public string GetDescription()
        {
            return string.Empty;
        }

        // The store keeps no extent.
        public byte[] GetExtent()
        {
            return null;
        }

        public SpatialContextExtentType GetExtentType()
        {
            return SpatialContextExtentType.SpatialContextExtentType_Static;
        }

        public double GetXYTolerance()
        {
            return 0;
        }

        public double GetZTolerance()
        {
            return 0;
        }

        public bool IsActive()
        {
            return this.index == 0;
        }

        public void Dispose()
        {
        }
    }
}
