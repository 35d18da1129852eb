// Stand-in for the outside namespace Autodesk.Map.IM.Data.Provider.FDO.FeatureServiceWrapper.
using System;
using System.Collections.Generic;
using OSGeo.MapGuide;

namespace Autodesk.Map.IM.Data.Provider.FDO.FeatureServiceWrapper
{
    public class FeatureServiceManagerFactory
    {
        private static readonly FeatureServiceManagerFactory instance = new FeatureServiceManagerFactory();

        private readonly IFeatureService currentFeatureService = new MapFeatureService();

        public IFeatureService CurrentFeatureService
        {
            get { return this.currentFeatureService; }
        }

        public static FeatureServiceManagerFactory Instance
        {
            get { return instance; }
        }

        // The database registers its file under the map's own resource id, so nothing is translated.
        private class MapFeatureService : IFeatureService
        {
            public MgResourceIdentifier GetTranslatedFeatureSourceIdentifer(MgResourceIdentifier featureSource)
            {
                return featureSource;
            }
        }
    }

    public interface IFeatureService
    {
        MgResourceIdentifier GetTranslatedFeatureSourceIdentifer(MgResourceIdentifier featureSource);
    }
}
