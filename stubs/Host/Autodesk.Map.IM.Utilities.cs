// Stand-in for the outside namespace Autodesk.Map.IM.Utilities.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;
using OSGeo.FDO.Common;

namespace Autodesk.Map.IM.Utilities
{
    public class Utility
    {
        public Autodesk.Map.IM.Data.FeatureClass LineFeatureClass { get { throw new NotSupportedException(); } }

        public Autodesk.Map.IM.Data.FeatureClass PointFeatureClass { get { throw new NotSupportedException(); } }
    }

    public class UtilityDictionary : IEnumerable<UtilityEntity>
    {
        public IEnumerator<UtilityEntity> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class UtilityEntity
    {
        public Autodesk.Map.IM.Data.FeatureClass AttrFeatureClass { get { throw new NotSupportedException(); } }

        public FeatureClassType GeometryType { get { throw new NotSupportedException(); } }

        public Autodesk.Map.IM.Data.FeatureClass GeomFeatureClass { get { throw new NotSupportedException(); } }
    }

    public class UtilityFeatureClass
    {
        public Autodesk.Map.IM.Data.FeatureClass AttrFeatureClass { get { throw new NotSupportedException(); } }

        public FeatureClassType GeometryType { get { throw new NotSupportedException(); } }

        public Autodesk.Map.IM.Data.FeatureClass GeomFeatureClass { get { throw new NotSupportedException(); } }
    }

    public static class UtilityFeatureClassFactory
    {
        public static UtilityFeatureClass GetInstance(Autodesk.Map.IM.Data.FeatureClass featureClass)
        {
            throw new NotSupportedException();
        }

        public static UtilityFeatureClass[] GetInstances(Autodesk.Map.IM.Data.FeatureClass featureClass)
        {
            throw new NotSupportedException();
        }
    }
}
