/*
 * Defines an empty entity class that inherits every member from the storage client's
 * TableServiceEntity.
 */
using Microsoft.WindowsAzure.StorageClient;

namespace SellaDor.DevStorageSyncLibrary
{
    public class TableServiceBaseEntity : Microsoft.WindowsAzure.StorageClient.TableServiceEntity
    {
    }
}
