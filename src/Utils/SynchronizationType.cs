namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    /// <summary>
    /// Synchronization type
    /// </summary>
    public enum SynchronizationType
    {
        /// <summary>
        /// Sync operation is done manually by user.
        /// </summary>
        Unknown,
        /// <summary>
        /// Sync operation is done as insert.
        /// </summary>
        Insert,
        /// <summary>
        /// Sync operation is done as update.
        /// </summary>
        Update
    }
}
