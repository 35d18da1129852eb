namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    /// <summary>
    /// Kind of copy performed by a data exchange
    /// </summary>
    internal enum DataExchangeCopyType
    {
        /// <summary>
        /// Copies the data (without removing data from source)
        /// </summary>
        Copy,
        /// <summary>
        /// Extract the data from source (data will be removed from source)
        /// </summary>
        Extract,
        /// <summary>
        /// Merge the data back to original source
        /// </summary>
        MergeBack,
    }

}
