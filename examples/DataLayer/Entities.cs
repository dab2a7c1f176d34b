// The example data layer: the entities of two tables and the context that names their entity sets.
using System;
using System.Data.Services.Client;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using SellaDor.DevStorageSyncLibrary;

namespace DataLayer
{
    public class Customer : TableServiceBaseEntity
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public bool Active { get; set; }
    }

    public class Order : TableServiceBaseEntity
    {
        public string CustomerId { get; set; }
        public double Total { get; set; }
        public long Quantity { get; set; }
        public DateTime Placed { get; set; }
        public Guid Reference { get; set; }
    }

    public class DataLayerContext : TableServiceContext
    {
        public DataLayerContext(string baseAddress, StorageCredentials credentials)
            : base(baseAddress, credentials)
        {
        }

        public DataServiceQuery<Customer> Customers
        {
            get { return CreateQuery<Customer>("Customers"); }
        }

        public DataServiceQuery<Order> Orders
        {
            get { return CreateQuery<Order>("Orders"); }
        }
    }
}
