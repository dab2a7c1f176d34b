/*
 * Checks the join support of XTableServiceContext, for both JoinOption values, against a table
 * service seeded by the shared TableServiceFixture. Context seeds customers and orders, records
 * the decoded path and query of every request, and sets the join option. Expected and Pairs reduce
 * results to sorted "orderRowKey:customerName" strings so that comparisons do not depend on result
 * order. The tests assert on both the joined results and the recorded requests. Those requests
 * show which filters and $top go out with the outer Orders query and how the inner Customers keys
 * are batched.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DataLayer;
using Microsoft.WindowsAzure;
using SellaDor.StorageClientExtensions;
using Xunit;

namespace Tests
{
    public class JoinTests : IClassFixture<TableServiceFixture>
    {
        private readonly TableServiceFixture service;
        /// <summary>
        /// Belongs to one test instance, so each test sees only its own requests, while the fixture
        /// is shared by the whole class.
        /// </summary>
        private readonly List<string> requests = new List<string>();

        public JoinTests(TableServiceFixture service)
        {
            this.service = service;
        }

        private XTableServiceContext Context(int customers, int orders, JoinOption joinOption)
        {
            XTableServiceContext context = service.WithCustomers(customers, orders);
            // Logs path and query so tests can match on the table segment and the decoded $filter.
            context.SendingRequest += (s, e) => requests.Add(Uri.UnescapeDataString(e.Request.RequestUri.PathAndQuery));
            context.JoinOption = joinOption;
            return context;
        }

        private static string[] Pairs<T>(IEnumerable<T> joined, Func<T, Order> order, Func<T, Customer> customer)
        {
            // Sorted so that the order of join output does not matter.
            return joined.Select(j => order(j).RowKey + ":" + customer(j).Name).OrderBy(p => p).ToArray();
        }

        private static string[] Expected(int customers, params int[] orders)
        {
            // Order i's row key is i in two digits and its customer cycles over the customer
            // count: with 3 customers, order 4 gives (3 % 3) + 1 = 1, so "04:c1".
            return orders.Select(i => i.ToString("D2") + ":c" + ((i - 1) % customers + 1)).ToArray();
        }

        [Theory]
        [InlineData(JoinOption.UniqueInnerEntities)]
        [InlineData(JoinOption.AllInnerEntities)]
        public void JoinGivesEveryOrderWithItsCustomer(JoinOption joinOption)
        {
            XTableServiceContext context = Context(3, 4, joinOption);
            var joined = from o in context.CreateQuery<Order>("Orders")
                         join c in context.CreateQuery<Customer>("Customers") on o.CustomerId equals c.RowKey
                         select new { o, c };

            Assert.Equal(Expected(3, 1, 2, 3, 4), Pairs(joined.ToList(), j => j.o, j => j.c));
            // A Where applied after the join yields an empty list when no order matches.
            Assert.Empty(joined.Where(j => j.o.Total > 100).ToList());
            // Filtering the outer query before the join narrows the seeded orders to 3 and 4.
            var filteredFirst = from o in context.CreateQuery<Order>("Orders").Where(o => o.Total > 2)
                                join c in context.CreateQuery<Customer>("Customers") on o.CustomerId equals c.RowKey
                                select new { o, c };
            Assert.Equal(Expected(3, 3, 4), Pairs(filteredFirst.ToList(), j => j.o, j => j.c));
        }

        [Theory]
        [InlineData(JoinOption.UniqueInnerEntities)]
        [InlineData(JoinOption.AllInnerEntities)]
        public void WhereAfterJoinIsSentWithTheOuterQueryBeforeTake(JoinOption joinOption)
        {
            XTableServiceContext context = Context(3, 6, joinOption);
            var joined = (from o in context.CreateQuery<Order>("Orders")
                          join c in context.CreateQuery<Customer>("Customers") on o.CustomerId equals c.RowKey
                          where o.Total > 3
                          where o.Total < 6
                          select new { o, c }).Take(2);

            Assert.Equal(Expected(3, 4, 5), Pairs(joined.ToList(), j => j.o, j => j.c));
            // Both Where clauses and the Take travel in the one Orders request, the filters joined
            // by "and" in reverse order; Substring cuts off the path before the table name.
            Assert.Contains("/Orders()?$filter=(Total lt 6.0) and (Total gt 3.0)&$top=2", requests.Select(r => r.Substring(r.IndexOf("/Orders"))));
        }

        [Fact]
        public void AllInnerEntitiesJoinThrowsWhenAQueryFailsOrGoesUnanswered()
        {
            XTableServiceContext context = Context(3, 4, JoinOption.AllInnerEntities);
            // An inner query on a table that does not exist surfaces as DataServiceQueryException
            // instead of an empty join.
            Assert.Throws<DataServiceQueryException>(() => context.CreateQuery<Order>("Orders")
                .Join(context.CreateQuery<Customer>("No-Table"), o => o.CustomerId, c => c.RowKey, (o, c) => o).ToList());

            // Port 0 lets the OS pick a free port; the listener never accepts or answers, so the
            // join has to give up with TimeoutException.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // A fresh context aimed at the silent listener's port.
            context = new XTableServiceContext("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/a", new StorageCredentials("a", "key"));
            context.JoinOption = JoinOption.AllInnerEntities;
            Assert.Throws<TimeoutException>(() => context.CreateQuery<Order>("Orders")
                .Join(context.CreateQuery<Customer>("Customers"), o => o.CustomerId, c => c.RowKey, (o, c) => o).ToList());
            silent.Stop();
        }

        [Fact]
        public void UniqueInnerEntitiesAskForAtMost15KeysARequest()
        {
            XTableServiceContext context = Context(20, 20, JoinOption.UniqueInnerEntities);
            var joined = from o in context.CreateQuery<Order>("Orders")
                         join c in context.CreateQuery<Customer>("Customers") on o.CustomerId equals c.RowKey
                         select new { o, c };

            // Twenty orders each reference a different customer, so twenty distinct keys must be
            // fetched.
            Assert.Equal(Expected(20, Enumerable.Range(1, 20).ToArray()), Pairs(joined.ToList(), j => j.o, j => j.c));
            string[] customerFilters = requests.Where(r => r.Contains("/Customers()")).ToArray();
            // Counting "RowKey eq" in each Customers request shows the keys were split 15 + 5
            // across two requests.
            Assert.Equal(new[] { 15, 5 }, customerFilters.Select(r => r.Split(new[] { "RowKey eq" }, StringSplitOptions.None).Length - 1).OrderByDescending(n => n));
        }

        [Fact]
        public void CompositeKeysJoinOnEveryPart()
        {
            XTableServiceContext context = Context(2, 3, JoinOption.UniqueInnerEntities);
            // Same RowKey as customer 1 but in another partition: a join on RowKey alone would
            // also match order 1, one on both parts must not.
            context.AddObject("Customers", new Customer { PartitionKey = "q", RowKey = "1", Name = "other" });
            context.SaveChanges();
            var joined = from o in context.CreateQuery<Order>("Orders")
                         join c in context.CreateQuery<Customer>("Customers")
                             on new { P = o.PartitionKey, K = o.CustomerId } equals new { P = c.PartitionKey, K = c.RowKey }
                         select new { o, c };

            Assert.Equal(Expected(2, 1, 2, 3), Pairs(joined.ToList(), j => j.o, j => j.c));
            // With 2 customers order 3 also points at customer 1, yet the filter names each key
            // pair once, testing PartitionKey and RowKey together.
            Assert.Contains(requests, r => r.Contains("/Customers()?$filter=((PartitionKey eq 'p') and (RowKey eq '1')) or ((PartitionKey eq 'p') and (RowKey eq '2'))"));
        }
    }
}
