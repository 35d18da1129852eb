namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// Types of Sync operation on a feature
    /// </summary>
    public enum SyncAction
    {
        /// <summary>
        /// Insert Operation
        /// </summary>
        Insert,
        /// <summary>
        /// Update Operation
        /// </summary>
        Update,
        /// <summary>
        /// Remove Operation
        /// </summary>
        Remove,
        /// <summary>
        /// No Opertation
        /// </summary>
        Ignore
    }
}
