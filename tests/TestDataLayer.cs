// The tests' own data layer: the one DataServiceContext of this assembly, which Synchroniser reads.
using System;
using System.Data.Services.Client;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using SellaDor.DevStorageSyncLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class Widget : TableServiceBaseEntity
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public long Size { get; set; }
        public double Weight { get; set; }
        public DateTime Made { get; set; }
        public bool Sold { get; set; }
        public Guid Code { get; set; }
    }

    public class Gadget : TableServiceBaseEntity
    {
        public string Label { get; set; }
    }

    public class TestDataContext : TableServiceContext
    {
        public TestDataContext(string baseAddress, StorageCredentials credentials)
            : base(baseAddress, credentials)
        {
        }

        public DataServiceQuery<Widget> Widgets
        {
            get { return CreateQuery<Widget>("Widgets"); }
        }

        public DataServiceQuery<Gadget> Gadgets
        {
            get { return CreateQuery<Gadget>("Gadgets"); }
        }
    }
}
