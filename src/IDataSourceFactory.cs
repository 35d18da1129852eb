using Autodesk.Map.IM.Exchange.AddData.Framework;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// Interface for Data source object creation.
    /// </summary>
    public interface IDataSourceFactory
    {
        /// <summary>
        /// Create IDataSource instance using AddDataProfileSchema
        /// </summary>
        /// <param name="addDataProfile">AddDataProfileSchema instance.</param>
        /// <returns>IDataSource instance.</returns>
        IAddDataSource CreateDataSource(AddDataProfileSchema addDataProfile);
    }
}
