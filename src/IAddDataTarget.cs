using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Graphic;
using Autodesk.Gis.Map.Platform;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Gis.Map.Platform.SyncService;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Schema;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// Interface for a Target
    /// </summary>
    public interface IAddDataTarget 
    {

        /// <summary>
        /// Name of the target.
        /// </summary>
        string Name { get; }
        
        /// <summary>
        /// AddDataManager instance.
        /// </summary>
        AddDataManager Manager { get; set; }

        /// <summary>
        /// Current Data models collection availability in this target.
        /// </summary>
        TBDataModelCollection DataModels { get; }

        /// <summary>
        /// CoordinateSystem code of current target.
        /// </summary>
        string CoordinateSystemCode { get; }

        /// <summary>
        /// CoordinateSystem WKT of current target.
        /// </summary>
        string CoordinateSystemWkt { get; }

        /// <summary>
        /// Count of all features inserted in this exchange task.
        /// </summary>
        long InsertedFeatureCount { get; }

        /// <summary>
        /// The bounding cube of all features inserted in this exchange task.
        /// </summary>
        BoundingCube BoundingCube { get; }

        /// <summary>
        /// Get the name list of the featureclasses which provide attribute utility.
        /// </summary>
        /// <value>FeatureClassName list</value>
        IEnumerable<string> UtilityAttributeFeatureClassNames { get; }

        /// <summary>
        /// Get the name list of the featureclasses which provid geometry utility.
        /// </summary>
        /// <value>FeatureClassName list.</value>
        IEnumerable<string> UtilityGeometryFeatureClassNames { get; }

        /// <summary>
        /// Called before exchange.
        /// </summary>
        void PreExchange();

        /// <summary>
        /// Called after exchange.
        /// </summary>
        /// <param name="toCommit">Flag to indicates whether changes need to be committed or not.</param>
        void PostExchange(bool toCommit);

        /// <summary>
        /// PreExchange for each source.
        /// </summary>
        /// <param name="source">AddDataSource instance</param>
        void PreExchangeSource(IAddDataSource source);

        /// <summary>
        /// PostExchange for each source.
        /// </summary>
        /// <param name="toCommit">Flag to indicates changes need to be committed or not.</param>
        void PostExchangeSource(bool toCommit);

        /// <summary>
        /// Cleanup every exchange behaviors
        /// </summary>
        void Cleanup();

        /// <summary>
        /// Validate whether exchange behaviors could be performed correctly.
        /// </summary>
        void ValidateExchange();
    
        /// <summary>
        /// FDO connection object.
        /// </summary>
        IConnection Connection { get; }

        /// <summary>
        /// Create SyncTargetProvider instance
        /// </summary>
        /// <returns>ISyncTargetProvider Instance.</returns>
        ISyncTargetProvider CreateSyncTargetProvider();

        /// <summary>
        /// Event accept.
        /// </summary>
        /// <param name="args">DataExchangeEventArgs Instance.</param>
        /// <param name="mpCls">Feature class mapping descriptor.</param>
        void FeatureToBeInserted(IFeatureToBeEventArgs args, MappingClass mpCls);

        /// <summary>
        /// Event accept.
        /// </summary>
        /// <param name="args">DataExchangeEventArgs Instance.</param>
        /// <param name="mpCls">Feature class mapping descriptor.</param>
        void FeatureInserted(IFeatureEventArgs args, MappingClass mpCls);

        /// <summary>
        /// Gets valid values for the given feature class and attribute name.
        /// </summary>
        /// <param name="featClassName">Name of the feat class.</param>
        /// <param name="attrName">Name of the attribute.</param>
        /// <returns></returns>
        Domain GetAttributeValueDomain(string featClassName, string attrName);

        /// <summary>
        /// Gets model names for target
        /// </summary>
        /// <param name="featClassName">Name of the feat class.</param>
        IEnumerable<string> GetModelNames(string featClassName);


        /// <summary>
        /// Get Exchange Options. 
        /// This method is used for updating target option panel when EventType changed, 
        /// since ExchangeUIHost is kept alive for better UI experience.
        /// </summary>
        /// <returns>Exchange Options.</returns>
        int GetExchangeOptions(IAddDataSource source);

        /// <summary>
        /// Gets the merge options.
        /// This method is used for updating target option panel when EventType changed, 
        /// since ExchangeUIHost is kept alive for better UI experience.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        int GetMergeOptions(IAddDataSource source);
    }
}
