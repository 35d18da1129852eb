// Stand-in for the outside namespace Autodesk.Map.IM.Data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Gis.Map.Platform;
using Autodesk.Map.IM.Data.Doc.Topologies;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Sys;
using Autodesk.Map.IM.Utilities;
using OSGeo.FDO.Connections;
using OSGeo.MapGuide;

namespace Autodesk.Map.IM.Data
{
    public class Attribute
    {
        internal Attribute(string name, DataType type, int length, int precision, int scale)
        {
            this.Name = name;
            this.Type = type;
            this.Length = length;
            this.Precision = precision;
            this.Scale = scale;
        }

        public string Caption
        {
            get { return this.Name; }
        }

        public int Length { get; private set; }

        public string Name { get; private set; }

        public int Precision { get; private set; }

        public int Scale { get; private set; }

        public Autodesk.Map.IM.Data.DataType Type { get; private set; }

        public object Value { internal get; set; }

        public string ValueString
        {
            get { return Convert.ToString(this.Value, CultureInfo.InvariantCulture); }
        }

        internal Attribute Copy()
        {
            return new Attribute(this.Name, this.Type, this.Length, this.Precision, this.Scale);
        }
    }

    public class AttributeCollection : IEnumerable<Autodesk.Map.IM.Data.Attribute>
    {
        private readonly List<Attribute> attributes = new List<Attribute>();

        // The first geometry column.
        public Autodesk.Map.IM.Data.Attribute Geometry
        {
            get { return this.attributes.Find(attribute => attribute.Type == DataType.Geometry); }
        }

        public Autodesk.Map.IM.Data.Attribute this[string name]
        {
            get { return this.Get(name); }
        }

        public bool Contains(string name)
        {
            return this.Get(name) != null;
        }

        public Autodesk.Map.IM.Data.Attribute Get(string name)
        {
            return this.attributes.Find(attribute => string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<Autodesk.Map.IM.Data.Attribute> GetEnumerator()
        {
            return this.attributes.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Add(Attribute attribute)
        {
            this.attributes.Add(attribute);
        }
    }

    public class CoordinateSystem
    {
        internal CoordinateSystem(string name, string wkt)
        {
            this.Name = name;
            this.Wkt = wkt;
        }

        public string Name { get; private set; }

        public string Wkt { get; private set; }
    }

    public enum DataType
    {
        Binary,
        Boolean,
        DateTime,
        Double,
        Geometry,
        HierarchyID,
        Image,
        Int64,
        Sql,
        String,
        WideChar,
        WideString,
    }

    // A domain table (`*_TBL` with ID, VALUE and an optional ACTIVE column); its entries are read
    // from the file each time they are asked for.
    public class Domain
    {
        private readonly TBConnection connection;

        internal Domain(TBConnection connection, string tableName)
        {
            this.connection = connection;
            this.TableName = tableName;
        }

        internal string TableName { get; private set; }

        public DomainEntries Entries
        {
            get
            {
                DomainEntries entries = new DomainEntries();
                foreach (Dictionary<string, object> row in this.connection.Store.ReadRows(this.TableName, null))
                {
                    object active;
                    row.TryGetValue("ACTIVE", out active);
                    entries.Add(new DomainEntry(
                        Convert.ToInt64(row["ID"], CultureInfo.InvariantCulture),
                        Convert.ToString(row["VALUE"], CultureInfo.InvariantCulture),
                        IsActive(active)));
                }

                return entries;
            }
        }

        // No ACTIVE column, or no value in it, leaves the entry active.
        private static bool IsActive(object value)
        {
            if (value == null)
            {
                return true;
            }

            string text = value as string;
            if (text != null)
            {
                text = text.Trim();
                // For example, " yes " is trimmed and counts as active, while "0", "N" or any
                // other text counts as inactive; a number is active when it is nonzero.
                return text == "1" || text.Equals("Y", StringComparison.OrdinalIgnoreCase) || text.Equals("YES", StringComparison.OrdinalIgnoreCase) || text.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            }

            return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
        }
    }

    public class DomainEntries : IEnumerable<DomainEntry>
    {
        private readonly List<DomainEntry> entries = new List<DomainEntry>();

        public int Count
        {
            get { return this.entries.Count; }
        }

        public IEnumerator<DomainEntry> GetEnumerator()
        {
            return this.entries.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Add(DomainEntry entry)
        {
            this.entries.Add(entry);
        }
    }

    public class DomainEntry
    {
        internal DomainEntry(long id, string value, bool active)
        {
            this.ID = id;
            this.Value = value;
            this.Active = active;
        }

        public bool Active { get; private set; }

        public long ID { get; private set; }

        public string Value { get; private set; }
    }

    public class Feature
    {
        internal Feature(AttributeCollection attributes)
        {
            this.Attributes = attributes;
        }

        public AttributeCollection Attributes { get; private set; }
    }

    // A table (or view) of the model file.
    public class FeatureClass
    {
        private readonly TBConnection connection;

        private readonly List<Relation> parentRelations = new List<Relation>();

        internal FeatureClass(TBConnection connection, string name, long id, bool isTable)
        {
            this.connection = connection;
            this.Name = name;
            this.ID = id;
            this.IsTable = isTable;
            this.Attributes = new AttributeCollection();
            this.Type = FeatureClassType.Attribute;
        }

        public AttributeCollection Attributes { get; private set; }

        public string Caption
        {
            get { return this.Name; }
        }

        public long ID { get; private set; }

        public bool IsModelFeatureClass { get; internal set; }

        public bool IsTable { get; private set; }

        public Autodesk.Map.IM.Data.FeatureClass ModelFeatureClass { get; internal set; }

        public string Name { get; private set; }

        public IEnumerable<Relation> ParentRelations
        {
            get { return this.parentRelations; }
        }

        // A view cannot be written.
        public bool ReadOnly
        {
            get { return !this.IsTable; }
        }

        // Every class is read from an existing table or view of the file.
        public bool TableDoesNotExist
        {
            get { return false; }
        }

        public FeatureClassType Type { get; internal set; }

        // The primary key column, which a foreign key without a column refers to.
        internal string KeyColumn { get; set; }

        public FeatureList GetFeatures()
        {
            FeatureList features = new FeatureList();
            foreach (Dictionary<string, object> row in this.connection.Store.ReadRows(this.Name, null))
            {
                AttributeCollection values = new AttributeCollection();
                foreach (Attribute attribute in this.Attributes)
                {
                    Attribute value = attribute.Copy();
                    object cell;
                    row.TryGetValue(attribute.Name, out cell);
                    value.Value = cell;
                    values.Add(value);
                }

                features.Add(new Feature(values));
            }

            return features;
        }

        internal void AddParentRelation(Relation relation)
        {
            this.parentRelations.Add(relation);
        }
    }

    public class FeatureClassCollection : IEnumerable<Autodesk.Map.IM.Data.FeatureClass>
    {
        private readonly List<FeatureClass> classes = new List<FeatureClass>();

        private readonly Dictionary<string, FeatureClass> byName = new Dictionary<string, FeatureClass>(StringComparer.OrdinalIgnoreCase);

        // Null for a name the file has no class for.
        public Autodesk.Map.IM.Data.FeatureClass this[string name]
        {
            get { return this.Get(name); }
        }

        public bool Contains(string name)
        {
            return name != null && this.byName.ContainsKey(name);
        }

        public Autodesk.Map.IM.Data.FeatureClass Get(string name)
        {
            FeatureClass featureClass;
            return name != null && this.byName.TryGetValue(name, out featureClass) ? featureClass : null;
        }

        public IEnumerator<Autodesk.Map.IM.Data.FeatureClass> GetEnumerator()
        {
            return this.classes.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Add(FeatureClass featureClass)
        {
            this.classes.Add(featureClass);
            this.byName[featureClass.Name] = featureClass;
        }
    }

    public enum FeatureClassType
    {
        Attribute,
        Centroid,
        Collection,
        CompoundLine,
        CompoundPolygon,
        Dimension,
        EnumLineString2D,
        EnumLineString3D,
        EnumPoint2D,
        EnumPoint3D,
        EnumPolygon2D,
        EnumPolygon3D,
        Label,
        Line,
        Point,
        Polygon,
    }

    public class FeatureList : IEnumerable<Autodesk.Map.IM.Data.Feature>
    {
        private readonly List<Feature> features = new List<Feature>();

        public IEnumerator<Autodesk.Map.IM.Data.Feature> GetEnumerator()
        {
            return this.features.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Add(Feature feature)
        {
            this.features.Add(feature);
        }
    }

    public interface IStatusDisplay
    {

    }

    // Jobs are off in the stand-in, so no job is ever selected.
    public class JobCollection
    {
        public object Selected
        {
            get { return null; }
        }
    }

    // A foreign key of ChildTableName.ChildColumnName to ParentColumnName of a parent table.
    public class Relation
    {
        internal Relation(string childTableName, string childColumnName, string parentColumnName, Domain parentDomain)
        {
            this.ChildTableName = childTableName;
            this.ChildColumnName = childColumnName;
            this.ParentColumnName = parentColumnName;
            this.ParentDomain = parentDomain;
        }

        public string ChildColumnName { get; private set; }

        public string ChildTableName { get; private set; }

        public string ParentColumnName { get; private set; }

        // The parent table when it is a domain table, else null.
        public Domain ParentDomain { get; private set; }
    }

    // The connection to an industry-model database: a SQLite file, registered as a map feature
    // source on Open and read through that source's data-access connection.
    public class TBConnection
    {
        private const string ProviderName = "OSGeo.SQLite";

        private readonly ConnectionIdentifier identifier;

        private readonly List<Utility> utilities = new List<Utility>();

        private readonly UtilityDictionary utilityDictionary = new UtilityDictionary();

        private readonly JobCollection jobs = new JobCollection();

        private MgResourceIdentifier featureSource;

        private FeatureClassCollection featureClasses;

        private CoordinateSystem defaultCoordinateSystem;

        private bool serverSideFeatureRules = true;

        /// <summary>
        /// This stub keeps only the identifier and ignores the flag and the local system
        /// connection; nothing is read until Open.
        /// </summary>
        public TBConnection(ConnectionIdentifier identifier, bool flag, LocalSysConnection localSysConnection)
        {
            this.identifier = identifier;
        }

        public CoordinateSystem DefaultCoordinateSystem
        {
            get { return this.defaultCoordinateSystem; }
        }

        public FeatureClassCollection FeatureClasses
        {
            get { return this.featureClasses; }
        }

        public MgResourceIdentifier FeatureSource
        {
            get { return this.featureSource; }
        }

        public ConnectionIdentifier Identifier
        {
            get { return this.identifier; }
        }

        /// <summary>
        /// Fixed false in this stub, whatever the file holds, which matches Jobs.Selected being
        /// null.
        /// </summary>
        public bool IsJobEnabled
        {
            get { return false; }
        }

        public bool IsOpen
        {
            get { return this.Store != null; }
        }

        public JobCollection Jobs
        {
            get { return this.jobs; }
        }

        public System.Data.ConnectionState State
        {
            get { return this.IsOpen ? System.Data.ConnectionState.Open : System.Data.ConnectionState.Closed; }
        }

        // The topologies of the file's TB_TOPOLOGY table.
        public IEnumerable<Topology> Topologies
        {
            get { return TopologyStore.Get(this); }
        }

        public IEnumerable<Utility> Utilities
        {
            get { return this.utilities; }
        }

        public UtilityDictionary UtilityDictionary
        {
            get { return this.utilityDictionary; }
        }

        // The data-access connection of the registered feature source, while open.
        internal IConnectionImp Store { get; private set; }

        /// <summary>
        /// Throws InvalidOperationException when the connection is closed.
        /// </summary>
        public Autodesk.Map.IM.Data.Transaction BeginTransaction()
        {
            IConnectionImp store = this.OpenStore();
            store.Transaction = store.Sqlite.BeginTransaction();
            return new Transaction(store, store.Transaction);
        }

        /// <summary>
        /// FeatureClasses and DefaultCoordinateSystem keep what the last Open read; only the
        /// feature source and the store are reset, which makes IsOpen false.
        /// </summary>
        public void Close()
        {
            if (this.featureSource != null)
            {
                AcMapFeatureService.UnregisterFeatureSource(this.featureSource.ToString());
            }

            this.featureSource = null;
            this.Store = null;
        }

        // No feature rule plug-ins are registered with the stand-in database.
        public T GetFeatureRulePlugIn<T>()
        {
            return default(T);
        }

        /// <summary>
        /// In this stub the state is only a stored flag that starts true, and
        /// SetServerSideFeatureRulesState changes nothing else.
        /// </summary>
        public bool GetServerSideFeatureRulesState()
        {
            return this.serverSideFeatureRules;
        }

        /// <summary>
        /// This stub opens only an existing local file named by the identifier's FilePath and
        /// registers it with the SQLite provider; a second call while open does nothing.
        /// </summary>
        public void Open()
        {
            if (this.IsOpen)
            {
                return;
            }

            string path = this.identifier == null ? null : this.identifier.FilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("The industry model file does not exist.", path);
            }

            MgResourceIdentifier resource = AcMapFeatureService.RegisterFeatureSource(NewResourceId(path), ProviderName, "File=" + path);
            try
            {
                AcMapFeatureService service = (AcMapFeatureService)AcMapServiceFactory.GetService(ServiceType.FeatureService);
                IConnectionImp store = (IConnectionImp)service.GetFdoConnection(resource);
                this.featureClasses = IndustryModelFile.ReadFeatureClasses(this, store);
                this.defaultCoordinateSystem = IndustryModelFile.ReadDefaultCoordinateSystem(store);
                this.featureSource = resource;
                this.Store = store;
            }
            catch
            {
                AcMapFeatureService.UnregisterFeatureSource(resource.ToString());
                throw;
            }
        }

        public void SetServerSideFeatureRulesState(bool enabled)
        {
            this.serverSideFeatureRules = enabled;
        }

        private IConnectionImp OpenStore()
        {
            if (this.Store == null)
            {
                throw new InvalidOperationException("The industry model connection is not open.");
            }

            return this.Store;
        }

        // Library://IndustryModel/<file name>.FeatureSource, numbered when that id is taken.
        private static string NewResourceId(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            string id = "Library://IndustryModel/" + name + ".FeatureSource";
            // For water.sqlite, if water.FeatureSource is taken the loop tries
            // water_2.FeatureSource, then water_3.FeatureSource, and so on until an id is free.
            for (int number = 2; AcMapFeatureService.FindRegistration(id) != null; number++)
            {
                id = "Library://IndustryModel/" + name + "_" + number.ToString(CultureInfo.InvariantCulture) + ".FeatureSource";
            }

            return id;
        }
    }

    public enum TopologyType
    {
        Area,
        Logical,
        Standard,
        Types,
    }

    // A transaction of the database's SQLite connection; every data-access command of that
    // connection joins it until it is committed or rolled back.
    public class Transaction
    {
        private readonly IConnectionImp store;

        private readonly Microsoft.Data.Sqlite.SqliteTransaction transaction;

        internal Transaction(IConnectionImp store, Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            this.store = store;
            this.transaction = transaction;
        }

        public void Commit()
        {
            // End runs first, so the store drops this transaction even if the commit throws.
            this.End();
            this.transaction.Commit();
        }

        public void Rollback()
        {
            this.End();
            this.transaction.Rollback();
        }

        private void End()
        {
            if (this.store.Transaction == this.transaction)
            {
                this.store.Transaction = null;
            }
        }
    }
}
