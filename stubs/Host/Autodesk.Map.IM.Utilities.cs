// Stand-in for the outside namespace Autodesk.Map.IM.Utilities.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;

namespace Autodesk.Map.IM.Utilities
{
    // The database stand-in has no utilities: these plain shapes are never filled.
    public class Utility
    {
        public Autodesk.Map.IM.Data.FeatureClass LineFeatureClass { get; private set; }

        public Autodesk.Map.IM.Data.FeatureClass PointFeatureClass { get; private set; }
    }

    // The database stand-in has no utilities, so its dictionary stays empty.
    public class UtilityDictionary : IEnumerable<UtilityEntity>
    {
        private readonly List<UtilityEntity> entities = new List<UtilityEntity>();

        public IEnumerator<UtilityEntity> GetEnumerator()
        {
            return this.entities.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class UtilityEntity
    {
        public Autodesk.Map.IM.Data.FeatureClass AttrFeatureClass { get; private set; }

        public FeatureClassType GeometryType { get; private set; }

        public Autodesk.Map.IM.Data.FeatureClass GeomFeatureClass { get; private set; }
    }

    public class UtilityFeatureClass
    {
        public Autodesk.Map.IM.Data.FeatureClass AttrFeatureClass { get; private set; }

        public FeatureClassType GeometryType { get; private set; }

        public Autodesk.Map.IM.Data.FeatureClass GeomFeatureClass { get; private set; }
    }

    // No class of the stand-in database belongs to a utility.
    public static class UtilityFeatureClassFactory
    {
        public static UtilityFeatureClass GetInstance(Autodesk.Map.IM.Data.FeatureClass featureClass)
        {
            return null;
        }

        public static UtilityFeatureClass[] GetInstances(Autodesk.Map.IM.Data.FeatureClass featureClass)
        {
            return new UtilityFeatureClass[0];
        }
    }
}
