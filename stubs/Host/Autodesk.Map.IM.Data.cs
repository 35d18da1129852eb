// Stand-in for the outside namespace Autodesk.Map.IM.Data.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Data.Doc.Topologies;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Graphic;
using Autodesk.Map.IM.Sys;
using Autodesk.Map.IM.Utilities;
using OSGeo.FDO.Expression;
using OSGeo.MapGuide;

namespace Autodesk.Map.IM.Data
{
    public class Attribute
    {
        public string Caption { get { throw new NotSupportedException(); } }

        public int Length { get { throw new NotSupportedException(); } }

        public string Name { get { throw new NotSupportedException(); } }

        public int Precision { get { throw new NotSupportedException(); } }

        public int Scale { get { throw new NotSupportedException(); } }

        public Autodesk.Map.IM.Data.DataType Type { get { throw new NotSupportedException(); } }

        public object Value { set { throw new NotSupportedException(); } }

        public string ValueString { get { throw new NotSupportedException(); } }
    }

    public class AttributeCollection : IEnumerable<Autodesk.Map.IM.Data.Attribute>
    {
        public Autodesk.Map.IM.Data.Attribute Geometry { get { throw new NotSupportedException(); } }

        public Autodesk.Map.IM.Data.Attribute this[string name] { get { throw new NotSupportedException(); } }

        public bool Contains(string name)
        {
            throw new NotSupportedException();
        }

        public Autodesk.Map.IM.Data.Attribute Get(string name)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<Autodesk.Map.IM.Data.Attribute> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CoordinateSystem
    {
        public string Name { get { throw new NotSupportedException(); } }

        public string Wkt { get { throw new NotSupportedException(); } }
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

    public class Domain
    {
        public DomainEntries Entries { get { throw new NotSupportedException(); } }
    }

    public class DomainEntries : IEnumerable<DomainEntry>
    {
        public int Count { get { throw new NotSupportedException(); } }

        public IEnumerator<DomainEntry> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DomainEntry
    {
        public bool Active { get { throw new NotSupportedException(); } }

        public long ID { get { throw new NotSupportedException(); } }

        public string Value { get { throw new NotSupportedException(); } }
    }

    public class Feature
    {
        public AttributeCollection Attributes { get { throw new NotSupportedException(); } }
    }

    public class FeatureClass
    {
        public AttributeCollection Attributes { get { throw new NotSupportedException(); } }

        public string Caption { get { throw new NotSupportedException(); } }

        public long ID { get { throw new NotSupportedException(); } }

        public bool IsModelFeatureClass { get { throw new NotSupportedException(); } }

        public bool IsTable { get { throw new NotSupportedException(); } }

        public Autodesk.Map.IM.Data.FeatureClass ModelFeatureClass { get { throw new NotSupportedException(); } }

        public string Name { get { throw new NotSupportedException(); } }

        public IEnumerable<Relation> ParentRelations { get { throw new NotSupportedException(); } }

        public bool ReadOnly { get { throw new NotSupportedException(); } }

        public bool TableDoesNotExist { get { throw new NotSupportedException(); } }

        public FeatureClassType Type { get { throw new NotSupportedException(); } }

        public FeatureList GetFeatures()
        {
            throw new NotSupportedException();
        }
    }

    public class FeatureClassCollection : IEnumerable<Autodesk.Map.IM.Data.FeatureClass>
    {
        public Autodesk.Map.IM.Data.FeatureClass this[string name] { get { throw new NotSupportedException(); } }

        public bool Contains(string name)
        {
            throw new NotSupportedException();
        }

        public Autodesk.Map.IM.Data.FeatureClass Get(string name)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<Autodesk.Map.IM.Data.FeatureClass> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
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
        public IEnumerator<Autodesk.Map.IM.Data.Feature> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public interface IStatusDisplay
    {

    }

    public class JobCollection
    {
        public object Selected { get { throw new NotSupportedException(); } }
    }

    public class Relation
    {
        public string ChildColumnName { get { throw new NotSupportedException(); } }

        public string ChildTableName { get { throw new NotSupportedException(); } }

        public string ParentColumnName { get { throw new NotSupportedException(); } }

        public Domain ParentDomain { get { throw new NotSupportedException(); } }
    }

    public class TBConnection
    {
        public TBConnection(ConnectionIdentifier identifier, bool flag, LocalSysConnection localSysConnection)
        {
        }

        public CoordinateSystem DefaultCoordinateSystem { get { throw new NotSupportedException(); } }

        public FeatureClassCollection FeatureClasses { get { throw new NotSupportedException(); } }

        public MgResourceIdentifier FeatureSource { get { throw new NotSupportedException(); } }

        public ConnectionIdentifier Identifier { get { throw new NotSupportedException(); } }

        public bool IsJobEnabled { get { throw new NotSupportedException(); } }

        public bool IsOpen { get { throw new NotSupportedException(); } }

        public JobCollection Jobs { get { throw new NotSupportedException(); } }

        public System.Data.ConnectionState State { get { throw new NotSupportedException(); } }

        public IEnumerable<Topology> Topologies { get { throw new NotSupportedException(); } }

        public IEnumerable<Utility> Utilities { get { throw new NotSupportedException(); } }

        public UtilityDictionary UtilityDictionary { get { throw new NotSupportedException(); } }

        public Autodesk.Map.IM.Data.Transaction BeginTransaction()
        {
            throw new NotSupportedException();
        }

        public void Close()
        {
            throw new NotSupportedException();
        }

        public T GetFeatureRulePlugIn<T>()
        {
            throw new NotSupportedException();
        }

        public bool GetServerSideFeatureRulesState()
        {
            throw new NotSupportedException();
        }

        public void Open()
        {
            throw new NotSupportedException();
        }

        public void SetServerSideFeatureRulesState(bool enabled)
        {
            throw new NotSupportedException();
        }
    }

    public enum TopologyType
    {
        Area,
        Logical,
        Standard,
        Types,
    }

    public class Transaction
    {
        public void Commit()
        {
            throw new NotSupportedException();
        }

        public void Rollback()
        {
            throw new NotSupportedException();
        }
    }
}
