/*
 * Checks how XTableServiceContext turns LINQ over a seeded Customers table into table-service
 * requests. Where becomes $filter, Take and First become $top, and repeated Execute calls follow
 * the continuation token. Customers seeds the fixture and records each decoded query string, so
 * tests compare both returned values and the exact requests. As the assertions show, seeded
 * customer n has RowKey n, Name cn and Age 10·n in partition p. Further tests follow tracked
 * inserts, updates and deletes through the HTTP methods they send, and check which operators are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using DataLayer;
using SellaDor.StorageClientExtensions;
using Xunit;

namespace Tests
{
    public class TableQueryTests : IClassFixture<TableServiceFixture>
    {
        private readonly TableServiceFixture service;
        private readonly List<string> requests = new List<string>();

        public TableQueryTests(TableServiceFixture service)
        {
            this.service = service;
        }

        private XTableServiceContext Customers(int count)
        {
            XTableServiceContext context = service.WithCustomers(count);
            context.SendingRequest += (s, e) => requests.Add(Uri.UnescapeDataString(e.Request.RequestUri.Query));
            return context;
        }

        [Fact]
        public void WhereSendsItsFilterAndGivesTheMatches()
        {
            XTableServiceContext context = Customers(4);
            var names = context.CreateQuery<Customer>("Customers").Where(c => c.Age > 15 && c.Name != "c3").Select(c => c.Name).ToList();

            Assert.Equal(new[] { "c2", "c4" }, names);
            // The && becomes a parenthesised "and", sent in a single request.
            Assert.Equal(new[] { "?$filter=(Age gt 15) and (Name ne 'c3')" }, requests);
        }

        [Fact]
        public void SelectProjectsAndSendsTopOfTakeOrFirst()
        {
            XTableServiceContext context = Customers(3);
            // Cast to the library's query type to reach Execute and ContinuationToken.
            XTableServiceQuery<int> ages = (XTableServiceQuery<int>)context.CreateQuery<Customer>("Customers").Select(c => c.Age).Take(2);

            Assert.Equal(new[] { 10, 20 }, ages.Execute());
            // After two rows the token points at the third row's key.
            Assert.Equal("3", ages.ContinuationToken.NextRowKey);
            Assert.Equal("c2", context.CreateQuery<Customer>("Customers").Where(c => c.Age > 10).Select(c => c.Name).First());
            // First adds $top=1 after the filter.
            Assert.Equal(new[] { "?$top=2", "?$filter=Age gt 10&$top=1" }, requests);
        }

        [Fact]
        public void TakeAfterWhereGivesThatMany()
        {
            XTableServiceContext context = Customers(5);
            IQueryable<Customer> older = context.CreateQuery<Customer>("Customers").Where(c => c.Age > 10);

            Assert.Equal(new[] { "2", "3" }, older.Take(2).ToList().Select(c => c.RowKey));
            // The same filtered query is reused with different Take counts: ages over 10 start at
            // customer 2.
            Assert.Equal(new[] { "c2", "c3", "c4" }, older.Take(3).Select(c => c.Name).ToList());
        }

        [Fact]
        public void FirstAndFirstOrDefault()
        {
            XTableServiceContext context = Customers(3);
            IQueryable<Customer> customers = context.CreateQuery<Customer>("Customers");

            Assert.Equal("c2", customers.Where(c => c.Age >= 20).First().Name);
            Assert.Equal("c3", customers.Where(c => c.Name == "c3").FirstOrDefault().Name);
            Assert.Null(customers.Where(c => c.Age > 30).FirstOrDefault());
            // On an empty result First throws while FirstOrDefault gives null.
            Assert.Throws<InvalidOperationException>(() => customers.Where(c => c.Age > 30).First());
        }

        [Fact]
        public void ExecutingAgainContinuesFromTheToken()
        {
            XTableServiceContext context = Customers(6);
            XTableServiceQuery<string> names = (XTableServiceQuery<string>)context.CreateQuery<Customer>("Customers").Where(c => c.Age > 10).Select(c => c.Name).Take(2);

            // Each Execute sends the stored token and advances it: ages over 10 match c2 to c6, so
            // pages of two give c2–c3, c4–c5, then c6 alone, after which the token is null.
            Assert.Equal(new[] { "c2", "c3" }, names.Execute());
            Assert.Equal(new[] { "c4", "c5" }, names.Execute());
            Assert.Equal(new[] { "c6" }, names.Execute());
            Assert.Null(names.ContinuationToken);
            // The last page was requested with the token of row 6.
            Assert.Equal("?$filter=Age gt 10&$top=2&NextPartitionKey=p&NextRowKey=6", requests.Last());
        }

        [Fact]
        public void TrackedChangesAreSavedAndSeenByLaterQueries()
        {
            XTableServiceContext context = service.NewContext();
            List<string> methods = new List<string>();
            context.SendingRequest += (s, e) => methods.Add(e.Request.Method);
            Customer a = new Customer { PartitionKey = "p", RowKey = "a", Name = "a" };
            Customer b = new Customer { PartitionKey = "p", RowKey = "b", Name = "b" };
            context.AddObject("Customers", a);
            context.AddObject("Customers", b);
            context.SaveChangesWithRetries();
            a.Age = 5;
            context.UpdateObject(a);
            // ReplaceOnUpdate makes this update a PUT rather than the MERGE seen later.
            context.SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
            Assert.Equal(2, context.Entities.Count);
            context.Detach(a);
            context.Detach(b);
            // Detaching empties the tracker, so the entities below can be attached under the same
            // keys.
            Assert.Empty(context.Entities);

            Customer renamed = new Customer { PartitionKey = "p", RowKey = "b", Name = "renamed", Age = 7 };
            context.AttachTo("Customers", renamed);
            context.UpdateObject(renamed);
            // Attached with etag * and never changed, c sends no request and is never stored.
            context.AttachTo("Customers", new Customer { PartitionKey = "p", RowKey = "c", Name = "c" }, "*");
            context.AttachTo("Customers", new Customer { PartitionKey = "p", RowKey = "a" }, "*");
            // Entities.Last() is the just-attached a, so this deletes a without reading it first.
            context.DeleteObject(context.Entities.Last().Entity);
            // This plain SaveChanges sends the MERGE for b and the DELETE for a.
            context.SaveChanges();

            int read = 0;
            context.ReadingEntity += (s, e) => read++;
            // NoTracking keeps the read entity out of the context; ReadingEntity still fires for
            // each entity read.
            context.MergeOption = MergeOption.NoTracking;
            Customer left = context.CreateQuery<Customer>("Customers").Where(c => c.Age > 0).First();
            // b is the customer returned, carrying the merged name and age, and exactly one entity
            // was read.
            Assert.Equal(new object[] { "b", "renamed", 7, 1 }, new object[] { left.RowKey, left.Name, left.Age, read });
            // Each save sends one request per change rather than a batch.
            Assert.Equal(new[] { "POST", "POST", "PUT", "MERGE", "DELETE", "GET" }, methods);
        }

        [Fact]
        public void UnsupportedOperatorsAndBareTablesThrow()
        {
            XTableServiceContext context = Customers(1);

            ApplicationException e = Assert.Throws<ApplicationException>(() => context.CreateQuery<Customer>("Customers").OrderBy(c => c.Age).ToList());
            Assert.Equal("Method 'OrderBy' not supported by XTableServiceContext.", e.Message);
            // A query on the bare table with no operator at all is refused with
            // InvalidProgramException.
            Assert.Throws<InvalidProgramException>(() => context.CreateQuery<Customer>("Customers").ToList());
        }
    }
}
