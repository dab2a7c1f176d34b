// Stand-in for the storage client 1.x TableServiceContext, which is not served here: a
// DataServiceContext on the table service's address (System.Data.Services.Client does the work),
// with SaveChangesWithRetries retrying a failed SaveChanges a few times. Requests are not signed
// with the credentials: the stand-in table service asks for no signature.
using System;
using System.Data.Services.Client;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class TableServiceContext : DataServiceContext
    {
        private const int Attempts = 3;

        public TableServiceContext(string baseAddress, StorageCredentials credentials)
            : base(new Uri(baseAddress))
        {
        }

        public DataServiceResponse SaveChangesWithRetries()
        {
            return SaveChangesWithRetries(SaveChangesOptions.None);
        }

        public DataServiceResponse SaveChangesWithRetries(SaveChangesOptions options)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return SaveChanges(options);
                }
                catch (DataServiceRequestException) when (attempt < Attempts)
                {
                }
            }
        }
    }
}
