using Autodesk.Map.IM.Exchange.AddData.Context;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Gis.Map.Platform.SyncService;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Schema;
using System.Collections;
using System.Collections.Generic;
namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// Interface for a source file
    /// </summary>
    public interface IAddDataSource : System.ICloneable, System.ComponentModel.INotifyPropertyChanged, System.IDisposable
    {

        /// <summary>
        /// Description of the source.
        /// </summary>
        string Description { get; }
        
        /// <summary>
        /// AddDataManager instance.
        /// </summary>
        AddDataManager Manager { get; set; }
        
        /// <summary>
        /// Schema which maps Source to Target.
        /// </summary>
        MappingSchema SchemaMapping { get; set; }

        /// <summary>
        /// If supports, schema which maps Target to Source for Merge Back.
        /// </summary>
        MappingSchema ReverseSchemaMapping { get; set; }

        /// <summary>
        /// Indicate whether Schema Mapping is valid.
        /// </summary>
        bool IsSchemaMappingValid { get; }
            
        /// <summary>
        /// Indicate whether source can be processed in multi-thread.
        /// </summary>
        bool IsDuplicatable { get; }

        /// <summary>
        /// Indicate whether Schema Mapping dirty
        /// If the value is true, will cause a schemamapping update during exchange
        /// </summary>
        bool IsSchemaMappingValidDirty { get; set; }

        /// <summary>
        /// Indicate whether current ReverseMapping is default.
        /// </summary>
        /// <value><c>true</c> if is reverse mapping default; otherwise, <c>false</c>.</value>
        bool IsReverseMappingDefault
        {
            // Only meaningful together with ReverseSchemaMapping, which applies only to sources
            // that support Merge Back.
            get;
        }

        /// <summary>
        /// Indicate whether current source is MergeBack Source. Valid only when the source supports Merge Back.
        /// </summary>
        /// <value><c>true</c> if is merge back source; otherwise, <c>false</c>.</value>
        bool IsMergeBackSource
        {
            // Valid only when SupportsMergeBack is true. The setter may be ignored or rejected
            // otherwise, depending on the implementation.
            get;
            set;
        }
        
        /// <summary>
        /// Indicates whether Data mapping cardinality 1:n is supported or not.
        /// </summary>
        bool Is1ToManyFeatureMappingAllowed
        {
            // This governs the Source-to-Target SchemaMapping. ManyTo1 below governs the reverse
            // direction used for Merge Back.
            get;
        }

        /// <summary>
        /// Indicates whether data mapping cardinality n:1 is supported or not. This is valid only when SupportsMergeBack is true
        /// </summary>
        bool IsManyTo1FeatureMappingAllowed
        {
            // Read this together with SupportsMergeBack. When Merge Back is unsupported, the value
            // carries no meaning.
            get;
        }

        /// <summary>
        /// Source connection information.
        /// </summary>
        FdoConnectionInfo ConnectionInfo { get; set; }

        /// <summary>
        /// CS list represents all CS code in the data source. This list includes all CSs (by featureclass) and the WKT of custom CS.
        /// </summary>
        CSOverridingContextList CoordinateSystemList { get; set; }

        /// <summary>
        /// Source Coordinate System description.
        /// </summary>
        string CoordinateSystemDescription { get; set; }

        /// <summary>
        /// Indicates whether a data source supports Merge Back.
        /// </summary>
        bool SupportsMergeBack { get; }

        /// <summary>
        /// Get the name list of the featureclasses which can gets attribute extracted.
        /// </summary>
        /// <value>FeatureClassName list</value>
        IEnumerable<string> UtilityAttributeFeatureClassNames { get; }

        /// <summary>
        /// Get the name list of the featureclasses which can gets geometry extracted.
        /// </summary>
        /// <value>FeatureClassName list.</value>
        IEnumerable<string> UtilityGeometryFeatureClassNames { get; }

        /// <summary>
        /// Create Open source FDO connection for source.
        /// </summary>
        /// <returns>Open Source FDO connection</returns>
        IConnection CreateOpenSourceConnection();

        /// <summary>
        /// Create SyncSourceProvider instance
        /// </summary>
        /// <returns>ISyncSourceProvider Instance.</returns>
        ISyncSourceProvider CreateSyncSourceProvider();

        /// <summary>
        /// Get Exchange Options. 
        /// This method is used for updating source option panel when EventType changed, since ExchangeUIHost is kept alive for better UI experience.
        /// </summary>
        /// <returns>Exchange Options.</returns>
        int GetExchangeOptions();

        /// <summary>
        /// Gets the merge options.
        /// This method is used for updating source option panel when EventType changed, since ExchangeUIHost is kept alive for better UI experience.
        /// </summary>
        /// <returns></returns>
        int GetMergeOptions();

        /// <summary>
        /// Get the FeatureSchemaCollection
        /// </summary>
        /// <returns>
        /// The feature schema collection
        /// </returns>
        FeatureSchemaCollection GetSchemaList();

        /// <summary>
        /// Initialize CoordinateSystemList when adding source if not set.
        /// Since we don't want to load the original CS setting when doing the extraction, because the extracted FlexDWG's CS setting is masterdwg,
        /// we set the current source CS for FlexDWG as default ignore option and custom CS as null.
        /// While the AddDataSourcePanle Page's Navigate method bring us back with previous selected csd, we should ignore to initialize the CSList.
        /// </summary>
        void InitializeCoordinateSystems();
        
        /// <summary>
        /// Update CoordinateSystemList with user modifications from UI
        /// </summary>
        /// <param name="arg">List of Overridden Coordinate System</param>
        void UpdateCoordinateSystemOverriding(CSOverridingContextList arg);

        /// <summary>
        /// Get AD profile from source
        /// </summary>
        /// <returns>AddData Profile Schema</returns>
        AddDataProfileSchema GetProfile();

        /// <summary>
        /// Load AD profile
        /// </summary>
        /// <param name="profile">AddData Profile object</param>
        void LoadProfile(AddDataProfile profile);
        
        /// <summary>
        /// Load Profile.
        /// </summary>
        /// <param name="profileSchema">AddData Profile Schema object.</param>
        /// <returns>Return the loading result whether successful or not.</returns>
        bool LoadProfile(AddDataProfileSchema profileSchema, bool matchConnection = true);

        /// <summary>
        /// Gets all attribute values of attributeName in featureClass
        /// </summary>
        /// <param name="featureClassName"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        IEnumerable GetAttributeValues(string featureClassName, string attributeName, DataType type); 
        
        /// <summary>
        /// Get a sample value (will skip null value)
        /// </summary>
        /// <param name="featureClassName"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        object GetSampleAttributeValue(string featureClassName, string propName);

        /// <summary>
        /// Forbid instance to be disposed.
        /// </summary>
        /// <returns>The numbers of locks.</returns>
        int Lock();

        /// <summary>
        /// Unlock instance. It is able to be disposed when lock counts is zero.
        /// </summary>
        /// <returns>The numbers of locks.</returns>
        int Unlock();

        /// <summary>
        /// Returns the current lock count without changing it. Lock and Unlock return the count
        /// after their own change, and disposal is allowed only at zero.
        /// </summary>
        int LockCount();
    }
}
