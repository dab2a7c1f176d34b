// Stand-in for the storage client 1.x StorageCredentials, which is not served here: it only
// carries the account name and key that a TableServiceContext is created with.
namespace Microsoft.WindowsAzure
{
    public class StorageCredentials
    {
        public StorageCredentials(string accountName, string key)
        {
            AccountName = accountName;
            Key = key;
        }

        public string AccountName { get; private set; }

        public string Key { get; private set; }
    }
}
