// The example of SellaDor.StorageClientExtensions: fills two tables of a table service and queries them.
// Start: TableQueries.exe http://127.0.0.1:10002/devstoreaccount1
using System;
using System.Linq;
using DataLayer;
using Microsoft.WindowsAzure;
using SellaDor.StorageClientExtensions;

namespace TableQueries
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            XTableServiceContext context = new XTableServiceContext(args[0], new StorageCredentials("devstoreaccount1", "key"));
            string[] names = { "Ann", "Bob", "Cid" };
            for (int i = 0; i < names.Length; i++)
            {
                context.AddObject("Customers", new Customer { PartitionKey = "shop", RowKey = "c" + i, Name = names[i], Age = 30 + 10 * i, Active = true });
            }
            for (int i = 0; i < 5; i++)
            {
                context.AddObject("Orders", new Order { PartitionKey = "shop", RowKey = "o" + i, CustomerId = "c" + i % 3, Total = 5 * i, Quantity = i, Placed = DateTime.UtcNow, Reference = Guid.NewGuid() });
            }
            context.SaveChanges();

            Console.WriteLine("Where Age > 35: " + string.Join(", ", context.CreateQuery<Customer>("Customers").Where(c => c.Age > 35).ToList().Select(c => c.Name)));
            Console.WriteLine("Select Name, Take 2: " + string.Join(", ", context.CreateQuery<Customer>("Customers").Select(c => c.Name).Take(2).ToList()));
            Console.WriteLine("First order over 10: " + context.CreateQuery<Order>("Orders").Where(o => o.Total > 10).First().RowKey);

            XTableServiceQuery<string> pages = (XTableServiceQuery<string>)context.CreateQuery<Order>("Orders").Select(o => o.RowKey).Take(3);
            Console.WriteLine("Page 1: " + string.Join(", ", pages.Execute()) + " (next " + pages.ContinuationToken.NextRowKey + ")");
            Console.WriteLine("Page 2: " + string.Join(", ", pages.Execute()));

            foreach (JoinOption joinOption in new[] { JoinOption.UniqueInnerEntities, JoinOption.AllInnerEntities })
            {
                context.JoinOption = joinOption;
                var joined = from o in context.CreateQuery<Order>("Orders")
                             join c in context.CreateQuery<Customer>("Customers") on o.CustomerId equals c.RowKey
                             select new { o, c };
                Console.WriteLine("Join, " + joinOption + ": " + string.Join(", ", joined.ToList().Select(j => j.o.RowKey + " " + j.c.Name)));
            }

            Customer bob = context.CreateQuery<Customer>("Customers").Where(c => c.Name == "Bob").First();
            bob.Age = 41;
            context.UpdateObject(bob);
            Customer cid = context.CreateQuery<Customer>("Customers").Where(c => c.Name == "Cid").First();
            context.DeleteObject(cid);
            context.SaveChangesWithRetries();
            Console.WriteLine("After the update and the delete: " + string.Join(", ", context.CreateQuery<Customer>("Customers").Select(c => c.Name + " " + c.Age).ToList()));
        }
    }
}
