/*
 * Checks MongoDbProvider against the in-process MongoDB.Driver store. The tests cover connection
 * string parsing, when the provider opens and closes its server, inserts, paging, single lookups,
 * the LINQ wrapper, the static helpers and wrapper finalization. Each test builds its provider
 * through Provider, which seeds a fresh server name with one Order per name at Qty 1. Results
 * therefore depend only on that test's own calls.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Xunit;

namespace ZENSANIA.Data.Tests
{
    public class Order
    {
        public string Name { get; set; }

        public int Qty { get; set; }
    }

    public class MongoDbProviderTests
    {
        // Each test has its own server, since the stand-in's store outlives a provider
        static MongoDbProvider Provider(string server, params string[] names)
        {
            var provider = new MongoDbProvider();
            provider.ConnectionString = "mongodb://" + server + ":27017;database://shop::1";
            // Runs even when no names are given, so every test starts after one InsertBatch; the
            // Connect test shows that this leaves the provider closed.
            provider.InsertBatch(names.Select(name => new Order { Name = name, Qty = 1 }).ToList());
            return provider;
        }

        [Fact]
        public void ConnectionStringSetsDbNameAndAnEmptyOneKeepsIt()
        {
            var provider = new MongoDbProvider();
            provider.ConnectionString = "mongodb://m1:27017;database://shop::1";
            Assert.Equal("shop", provider.DbName);
            // An empty connection string is ignored rather than clearing DbName.
            provider.ConnectionString = "";
            Assert.Equal("shop", provider.DbName);
        }

        [Theory]
        [InlineData("database://shop::1;server://node7::1")]
        [InlineData("server://node7::1;database://shop::1")]
        public void ServerSegmentLeavesDbName(string connectionString)
        {
            var provider = new MongoDbProvider();
            provider.ConnectionString = connectionString;
            Assert.Equal("shop", provider.DbName);
            provider.Insert(new Order { Name = "pen" });
            Assert.Equal(1, provider.GetDatabase("shop").GetCollection<Order>("order").AsQueryable().Count(o => o.Name == "pen"));
        }

        [Fact]
        public void ConnectAndCloseAndANewConnectionStringDropsTheServer()
        {
            var provider = Provider("m2");
            Assert.False(provider.IsOpen);
            provider.Connect();
            Assert.True(provider.IsOpen);
            provider.Close();
            Assert.False(provider.IsOpen);
            provider.Connect();
            MongoServer server = provider.GetMongo();
            // The earlier server object must be disconnected when the connection string changes,
            // not merely dropped.
            provider.ConnectionString = "mongodb://m2b:27017";
            Assert.Equal(MongoServerState.Disconnected, server.State);
        }

        [Fact]
        public void InsertStoresTheItemAndClosesItsConnection()
        {
            var provider = Provider("m3");
            provider.Insert(new Order { Name = "pen", Qty = 2 });
            // The provider was closed before this call, so Insert opened its own connection and
            // closed it again.
            Assert.False(provider.IsOpen);
            Assert.Equal(2, provider.Single<Order>(o => o.Name == "pen").Qty);
        }

        [Fact]
        public void InsertBatchStoresEveryItemAndClosesItsConnection()
        {
            var provider = Provider("m4", "pen", "ink");
            Assert.False(provider.IsOpen);
            Assert.Equal(new[] { "pen", "ink" }, provider.List<Order>(o => true, 0, 0).Select(o => o.Name));
        }

        [Fact]
        public void InsertsKeepAConnectionTheCallerOpened()
        {
            var provider = Provider("m3b");
            provider.Connect();
            provider.Insert(new Order { Name = "pen" });
            provider.InsertBatch(new[] { new Order { Name = "ink" } });
            Assert.True(provider.IsOpen);
        }

        [Fact]
        public void ListSkipsAndTakesOnlyValuesAboveZero()
        {
            var provider = Provider("m5", "a", "b", "c", "d");
            // The filter matches b, c and d. Skip 1 and take 1 gives c, take 0 gives c and d, and
            // -1, -1 applies neither, giving all three.
            Assert.Equal(new[] { "c" }, provider.List<Order>(o => o.Name != "a", 1, 1).Select(o => o.Name));
            Assert.Equal(new[] { "c", "d" }, provider.List<Order>(o => o.Name != "a", 1, 0).Select(o => o.Name));
            Assert.Equal(new[] { "b", "c", "d" }, provider.List<Order>(o => o.Name != "a", -1, -1).Select(o => o.Name));
        }

        [Fact]
        public void SingleReturnsTheFirstMatchOrNull()
        {
            var provider = Provider("m6", "pen", "ink");
            Assert.Equal("ink", provider.Single<Order>(o => o.Name != "pen").Name);
            // A missing match yields null, not an exception.
            Assert.Null(provider.Single<Order>(o => o.Name == "cap"));
        }

        [Fact]
        public void LinqAnswersWhileOpenAndDisposingCloses()
        {
            var provider = Provider("m7", "pen", "ink");
            using (IQueryableWarp<Order> linq = provider.Linq<Order>())
            {
                Assert.True(provider.IsOpen);
                Assert.Equal(1, linq.Queryable.Count(o => o.Name == "ink"));
            }
            Assert.False(provider.IsOpen);
        }

        [Fact]
        public void HelpersFindTheCollectionNamedByTheLowercasedTypeName()
        {
            var provider = Provider("m8", "pen");
            MongoDatabase db = MongoDbProvider.GetDatabase(provider.GetMongo(), "shop");
            // pen was stored by the typed InsertBatch and ink through the untyped collection
            // "order". Both typed lookups must see them in that order, which shows the type's
            // collection is "order".
            MongoDbProvider.GetCollection(provider.GetDatabase("shop"), "order").Insert(new Order { Name = "ink" });
            var typed = (MongoCollection<Order>)MongoDbProvider.GetCollection<Order>(db);
            var named = (MongoCollection<Order>)MongoDbProvider.GetCollection<Order>(db, "order");
            Assert.Equal(new[] { "pen", "ink" }, typed.AsQueryable().Select(o => o.Name));
            Assert.Equal(2, named.AsQueryable().Count());
        }

        /// <summary>
        /// NoInlining keeps the abandoned wrapper local to this frame. Once the method returns,
        /// nothing on the test's stack refers to the wrapper, so GC.Collect can reclaim it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ListAndAbandonLinq(MongoDbProvider provider, bool abandon)
        {
            // Runs in both tests, so anything List creates and disposes is garbage before the
            // collection in the second test.
            provider.List<Order>(o => true, 0, 0);
            if (abandon)
            {
                provider.Linq<Order>();
            }
        }

        [Fact]
        public void AWrapperNeverDisposedClosesWhenCollected()
        {
            var provider = Provider("q1", "pen");
            ListAndAbandonLinq(provider, true);
            Assert.True(provider.IsOpen);
            // WaitForPendingFinalizers lets the abandoned wrapper's finalizer run, and that
            // finalizer must close the connection Linq opened.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(provider.IsOpen);
        }

        [Fact]
        public void ADisposedWrapperDoesNotCloseAgainWhenCollected()
        {
            var provider = Provider("q1b", "pen");
            ListAndAbandonLinq(provider, false);
            // This connection is opened after the List call, so the finalizer of anything List
            // disposed must not close it.
            provider.Connect();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.True(provider.IsOpen);
        }
    }
}
