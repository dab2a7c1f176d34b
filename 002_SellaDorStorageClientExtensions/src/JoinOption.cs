namespace SellaDor.StorageClientExtensions
{
    /// <summary>
    ///   How a join gets its inner entities.
    /// </summary>
    public enum JoinOption
    {
        /// <summary>
        ///   Fetches the outer and all inner entities at once and joins them in memory.
        /// </summary>
        AllInnerEntities,

        /// <summary>
        ///   Fetches the outer entities, then only the inner entities whose keys they name.
        /// </summary>
        UniqueInnerEntities
    }
}
