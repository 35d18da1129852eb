using System;
using Autodesk.Gis.Map.Constants;
using Autodesk.Gis.Map.ImportExport;
using Autodesk.Gis.Map.Platform;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Gis.Map.Project;
using Autodesk.Map.IM.Collections.Generic;
using OSGeo.FDO.Common;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Schema;
using OSGeo.MapGuide;

using System.Reflection;

namespace Autodesk.Map.IM.Exchange.AddData.Framework
{
    /// <summary>
    /// Progress data for post-exchange work. FeatureCount is fixed by the constructor except in
    /// subclasses, and cancelling is allowed by default.
    /// </summary>
    public abstract class PostExchangeProgressArgs : EventArgs
    {
        private int _featureHandled;
        public PostExchangeProgressArgs(Int32 featureCount)
        {
            FeatureCount = featureCount;
            CanBeCancelled = true;
        }

        public Int32 FeatureCount { get; protected set; }
        public virtual Int32 FeatureHandled { get { return _featureHandled; } set { _featureHandled = value; } }
        public Boolean CanBeCancelled { get; set; }
        public abstract Int32 EstimateRemainingTime();
    }

    /// <summary>
    /// Attribute to specify whether a source supports mergeback.
    /// </summary>
    public class SupportsMergebackAttribute : System.Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Autodesk.Map.IM.Exchange.AddData.Framework.SupportsMergebackAttribute" /> class.
        /// </summary>
        /// <param name="supportsMergeback">If set to <c>true</c> [supports mergeback].</param>
        public SupportsMergebackAttribute(bool supportsMergeback)
        {
            SupportsMergeback = supportsMergeback;
        }

        /// <summary>
        /// Gets a value indicating whether [supports mergeback].
        /// </summary>
        /// <value><c>true</c> if [supports mergeback]; otherwise, <c>false</c>.</value>
        public bool SupportsMergeback { get; private set; }

        /// <summary>
        /// Determines whether [data source supports mergeback] [the specified data source type].
        /// </summary>
        /// <param name="dataSourceType">Type of the data source.</param>
        /// <returns>
        ///   <c>true</c> if [data source supports mergeback] [the specified data source type]; otherwise, <c>false</c>.
        /// </returns>
        public static bool DataSourceSupportsMergeback(Type dataSourceType)
        {
            // False for a null type or a type without the attribute. Base classes are searched
            // too, and the first attribute found decides.
            if (dataSourceType != null)
            {
                foreach (var attribute in dataSourceType.GetCustomAttributes(true))
                {
                    if (attribute is SupportsMergebackAttribute)
                    {
                        return (attribute as SupportsMergebackAttribute).SupportsMergeback;
                    }
                }
            }
            return false;
        }
    }
}
