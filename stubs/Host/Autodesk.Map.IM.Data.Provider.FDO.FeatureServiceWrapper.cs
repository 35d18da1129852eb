// Stand-in for the outside namespace Autodesk.Map.IM.Data.Provider.FDO.FeatureServiceWrapper.
using System;
using System.Collections.Generic;
using OSGeo.MapGuide;

namespace Autodesk.Map.IM.Data.Provider.FDO.FeatureServiceWrapper
{
    public class FeatureServiceManagerFactory
    {
        public IFeatureService CurrentFeatureService { get { throw new NotSupportedException(); } }

        public static FeatureServiceManagerFactory Instance { get { throw new NotSupportedException(); } }
    }

    public interface IFeatureService
    {
        MgResourceIdentifier GetTranslatedFeatureSourceIdentifer(MgResourceIdentifier featureSource);
    }
}
