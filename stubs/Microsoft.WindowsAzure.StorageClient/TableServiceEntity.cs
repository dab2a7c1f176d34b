// Stand-in for the storage client 1.x TableServiceEntity, which is not served here: the base of
// table entities, keyed by PartitionKey and RowKey for System.Data.Services.Client.
using System;
using System.Data.Services.Common;

namespace Microsoft.WindowsAzure.StorageClient
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class TableServiceEntity
    {
        public virtual string PartitionKey { get; set; }

        public virtual string RowKey { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
