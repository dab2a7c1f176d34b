using System.Linq;
using System.Data.Services.Client;

namespace SellaDor.StorageClientExtensions
{
    /// <summary>
    ///   A continuation token for an extended table service query.
    /// </summary>
    /// <remarks>
    ///   The continuation token identifies results from Windows Azure Table storage that are used to get the next set of results for a query. Passing token data to the next query fetches the next set of results.
    /// </remarks>
    public class ContinuationToken
    {
        public ContinuationToken(string nextPartitionKey, string nextRowKey)
        {
            NextPartitionKey = nextPartitionKey;
            NextRowKey = nextRowKey;
        }

        internal static ContinuationToken GetFromQueryResponse<T>(QueryOperationResponse<T> response)
        {
            string nextPartitionKey = null;
            string nextRowKey       = null;

            response.Headers.TryGetValue("x-ms-continuation-NextPartitionKey", out nextPartitionKey);
            response.Headers.TryGetValue("x-ms-continuation-NextRowKey", out nextRowKey);

            if ((nextPartitionKey!=null) && (nextRowKey!=null)) {
                return new ContinuationToken(nextPartitionKey, nextRowKey);
            }
            else 
            {
                return null;
            }
        }

        /// <summary>
        ///   Gets the next partition key.
        /// </summary>
        /// <value>The next partition key.</value>
        public string NextPartitionKey { get; private set; }

        /// <summary>
        ///   Gets the next row key
        /// </summary>
        /// <value>The next row key.</value>
        public string NextRowKey { get; private set; }
    }
}
