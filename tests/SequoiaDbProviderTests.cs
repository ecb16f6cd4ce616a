/*
 * Checks SequoiaDbProvider against the in-process SequoiaDB.Driver store. The tests cover which
 * property changes drop a connection, collection space creation, which call closes a connection,
 * inserts, updates, deletes, paging, single lookups, the LINQ wrapper and the static helpers.
 * Provider seeds a fresh server name through InsertBatch. Names reads back every document as its
 * name plus its Qty, such as "pen2", in stored order.
 */
using System.Linq;
using SequoiaDB.Driver;
using SequoiaDB.Driver.Linq;
using Xunit;

namespace ZENSANIA.Data.Tests
{
    public class SequoiaDbProviderTests
    {
        // Each test has its own server, since the stand-in's store outlives a provider
        static SequoiaDbProvider Provider(string server, params string[] names)
        {
            var provider = new SequoiaDbProvider();
            // Only the host and port go here; the collection space comes from its own property.
            provider.ConnectionString = server + ":11810";
            provider.UserName = "admin";
            provider.Password = "secret";
            provider.CollectionSpace = "shop";
            provider.InsertBatch(names.Select(name => new Order { Name = name, Qty = 1 }).ToList());
            return provider;
        }

        static string[] Names(SequoiaDbProvider provider)
        {
            // Skip 0 and take 100 cover every document these tests store.
            return provider.List<Order>(o => true, 0, 100).Select(o => o.Name + o.Qty).ToArray();
        }

        [Fact]
        public void ChangingConnectionStringUserNameOrPasswordDropsAnOpenConnection()
        {
            var provider = Provider("s1");
            // Taken before Connect, while its Connection is still null. The assert below passes
            // only if Connect uses this same object and the new connection string closes it.
            Sequoiadb first = provider.GetSequoiaDB();
            provider.Connect();
            provider.ConnectionString = "s1b:11810";
            Assert.True(first.Connection.IsClosed());
            provider.Connect();
            // Changing the user name, or the password, also closes the open connection.
            provider.UserName = "other";
            Assert.False(provider.IsOpen);
            provider.Connect();
            provider.Password = "other";
            Assert.False(provider.IsOpen);
        }

        [Fact]
        public void ConnectOpensAndCloseCloses()
        {
            var provider = new SequoiaDbProvider();
            Assert.False(provider.IsOpen);
            provider.ConnectionString = "s2:11810";
            Assert.False(provider.IsOpen);
            provider.Connect();
            Assert.True(provider.IsOpen);
            provider.Close();
            Assert.False(provider.IsOpen);
        }

        [Fact]
        public void GetCollectionSpaceCreatesThenReusesAndClosesOnlyItsOwnConnection()
        {
            var provider = Provider("s3");
            // The stock space does not exist yet. GetCollectionSpace must create it on the first
            // call and find it on the second, since CreateCollectionSpace throws for an existing
            // space.
            Assert.False(provider.GetSequoiaDB().IsCollectionSpaceExist("stock"));
            provider.GetCollectionSpace("stock").GetCollection<Order>().Insert(new Order { Name = "pen" });
            // GetCollectionSpace opened and closed its own connection here, but it keeps the
            // connection the caller opens next.
            Assert.False(provider.IsOpen);
            provider.Connect();
            Assert.Equal("pen", provider.GetCollectionSpace("stock").GetCollection<Order>().AsQueryable().Single().Name);
            Assert.True(provider.IsOpen);
        }

        [Fact]
        public void InsertAndInsertBatchStoreAndCloseTheirOwnConnection()
        {
            var provider = Provider("s4", "ink", "pad");
            provider.Insert(new Order { Name = "pen", Qty = 2 });
            Assert.False(provider.IsOpen);
            // Documents keep insertion order: the two seeded ones first, then pen with Qty 2.
            Assert.Equal(new[] { "ink1", "pad1", "pen2" }, Names(provider));
        }

        [Fact]
        public void InsertsKeepAConnectionTheCallerOpened()
        {
            var provider = Provider("s5");
            provider.Connect();
            provider.Insert(new Order { Name = "pen" });
            provider.InsertBatch(new[] { new Order { Name = "ink" } });
            Assert.True(provider.IsOpen);
        }

        [Fact]
        public void UpdateWithAnItemReplacesTheMatchingDocuments()
        {
            var provider = Provider("s6", "pen", "ink");
            // The whole pen document becomes cap 5 in its place; ink is untouched.
            provider.Update(new Order { Name = "cap", Qty = 5 }, o => o.Name == "pen");
            Assert.Equal(new[] { "cap5", "ink1" }, Names(provider));
        }

        [Fact]
        public void UpdateWithAnUpdaterChangesOnlyAssignedMembersOfMatches()
        {
            var provider = Provider("s7", "pen", "ink");
            // Only Qty is assigned, so pen's 1 becomes 3 and its Name stays.
            provider.Update<Order>(o => new Order { Qty = o.Qty + 2 }, o => o.Name == "pen");
            Assert.Equal(new[] { "pen3", "ink1" }, Names(provider));
        }

        [Fact]
        public void DeleteRemovesOnlyMatches()
        {
            var provider = Provider("s8", "pen", "ink");
            provider.Delete<Order>(o => o.Name == "pen");
            Assert.Equal(new[] { "ink1" }, Names(provider));
        }

        [Fact]
        public void ListSkipsThenTakes()
        {
            var provider = Provider("s9", "a", "b", "c", "d");
            Assert.Equal(new[] { "c" }, provider.List<Order>(o => o.Name != "a", 1, 1).Select(o => o.Name));
        }

        [Fact]
        public void SingleReturnsTheFirstMatchOrNull()
        {
            var provider = Provider("s10", "pen", "ink");
            Assert.Equal("ink", provider.Single<Order>(o => o.Name != "pen").Name);
            Assert.Null(provider.Single<Order>(o => o.Name == "cap"));
        }

        [Fact]
        public void LinqRunsWhenEnumeratedAndDisposingCloses()
        {
            var provider = Provider("s11", "pen");
            using (IQueryableWarp<Order> linq = provider.Linq<Order>())
            {
                // The query is built before ink is inserted, yet it counts ink, because the
                // collection is read only when Count enumerates it.
                IQueryable<Order> query = linq.Queryable.Where(o => o.Qty > 0);
                provider.Insert(new Order { Name = "ink", Qty = 1 });
                Assert.Equal(2, query.Count());
            }
            Assert.False(provider.IsOpen);
            // A connection that is already open is kept, not replaced
            provider.Connect();
            Connection open = provider.GetSequoiaDB().Connection;
            // Each Connect of Sequoiadb makes a new Connection, so Same proves that Linq did not
            // reconnect.
            provider.Linq<Order>();
            Assert.Same(open, provider.GetSequoiaDB().Connection);
        }

        [Fact]
        public void HelpersFindTheCollectionNamedAfterTheType()
        {
            var provider = Provider("s12", "pen");
            CollectionSpace cs = provider.GetCollectionSpace("shop");
            Assert.True(provider.GetSequoiaDB().IsCollectionSpaceExist("shop"));
            // Unlike the MongoDB helper, this collection takes the type name unchanged, "Order",
            // which is where the seeded pen is stored.
            Assert.Equal("pen", SequoiaDbProvider.GetCollection<Order>(cs).AsQueryable().Single().Name);
            Assert.Equal("pen", SequoiaDbProvider.GetCollection<Order>(cs, "Order").AsQueryable().Single().Name);
            Assert.NotNull(SequoiaDbProvider.GetCollection(cs, "Order"));
        }
    }
}
