namespace SellaDor.StorageClientExtensions
{
    /// <summary>
    ///   A table query whose entity set a query handler reads, whatever its element type.
    /// </summary>
    internal interface IXTableServiceQuery
    {
        string EntitySetName { get; }
    }
}
