using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DataLayer;
using Microsoft.WindowsAzure;
using SellaDor.StorageClientExtensions;
using TableService;

namespace Tests
{
    /// <summary>The stand-in table service on a free port of 127.0.0.1, and contexts each on an account of its own.</summary>
    public sealed class TableServiceFixture : IDisposable
    {
        private readonly int port;
        private readonly TableServiceHost host;

        public TableServiceFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            host = new TableServiceHost(port);
        }

        public XTableServiceContext NewContext()
        {
            string account = "a" + Guid.NewGuid().ToString("N");
            return new XTableServiceContext("http://127.0.0.1:" + port + "/" + account, new StorageCredentials(account, "key"));
        }

        /// <summary>
        /// A context whose Customers table holds customers 1 to count, in partition p, aged 10 times their number, and
        /// whose Orders table holds orders 01 to the number given, in partition p, order i of customer (i - 1) % count + 1 for a total of i.
        /// </summary>
        public XTableServiceContext WithCustomers(int count, int orders = 0)
        {
            XTableServiceContext context = NewContext();
            foreach (int i in Enumerable.Range(1, count))
            {
                context.AddObject("Customers", new Customer { PartitionKey = "p", RowKey = i.ToString(), Name = "c" + i, Age = 10 * i });
            }
            foreach (int i in Enumerable.Range(1, orders))
            {
                context.AddObject("Orders", new Order { PartitionKey = "p", RowKey = i.ToString("D2"), CustomerId = ((i - 1) % count + 1).ToString(), Total = i });
            }
            context.SaveChanges();
            return context;
        }

        public void Dispose()
        {
            host.Dispose();
        }
    }
}
