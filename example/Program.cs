/*
 * Runs the same insert, query and count steps against a MongoDB provider and a SequoiaDB provider,
 * and prints each provider's results through Print. Each provider is configured through its
 * properties before its first call. SequoiaDB also takes a user name, a password and a collection
 * space, and is additionally run through update and delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENSANIA.Data;

namespace Example
{
    public class Product
    {
        public string Name { get; set; }

        public int Price { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            var mongo = new MongoDbProvider();
            // The database segment names the database; the tests show that this sets DbName to
            // "shop".
            mongo.ConnectionString = "mongodb://localhost:27017;database://shop::1";
            mongo.Insert(new Product { Name = "pen", Price = 2 });
            mongo.InsertBatch(new[] { new Product { Name = "ink", Price = 5 }, new Product { Name = "pad", Price = 3 } });
            Print("MongoDB", mongo.List<Product>(p => p.Price > 1, 0, 2), mongo.Single<Product>(p => p.Name == "ink"), mongo.Linq<Product>());

            var sequoia = new SequoiaDbProvider();
            sequoia.ConnectionString = "localhost:11810";
            sequoia.UserName = "admin";
            sequoia.Password = "secret";
            sequoia.CollectionSpace = "shop";
            sequoia.Insert(new Product { Name = "pen", Price = 2 });
            sequoia.InsertBatch(new[] { new Product { Name = "ink", Price = 5 }, new Product { Name = "pad", Price = 3 } });
            // Replaces the whole pen document. The next line changes only the Price of ink (5
            // becomes 10), and pad is then deleted, so the SequoiaDB lines print pen 4 and ink 10.
            sequoia.Update(new Product { Name = "pen", Price = 4 }, p => p.Name == "pen");
            sequoia.Update<Product>(p => new Product { Price = p.Price * 2 }, p => p.Name == "ink");
            sequoia.Delete<Product>(p => p.Name == "pad");
            Print("SequoiaDB", sequoia.List<Product>(p => p.Price > 1, 0, 2), sequoia.Single<Product>(p => p.Name == "ink"), sequoia.Linq<Product>());
        }

        static void Print(string name, List<Product> page, Product ink, IQueryableWarp<Product> linq)
        {
            Console.WriteLine(name + " page: " + string.Join(", ", page.Select(p => p.Name + " " + p.Price)));
            Console.WriteLine(name + " single: " + ink.Name + " " + ink.Price);
            // Disposing the wrapper closes the connection that Linq opened, so the count must run
            // inside this block.
            using (linq)
            {
                Console.WriteLine(name + " count: " + linq.Queryable.Count());
            }
        }
    }
}
