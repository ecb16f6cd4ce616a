// Stand-in for the legacy MongoDB .NET driver (MongoClient, MongoServer, MongoCollection) and for a
// MongoDB server: the documents are kept as JSON in this process, keyed by server address (the
// connection string), database and collection, so they outlive a client. Only the members that
// ZENSANIA.Data.NoSQL calls are here.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MongoDB.Driver
{
    public enum MongoServerState
    {
        Disconnected,
        Connected,
        ConnectedToSubset
    }

    public class MongoClient
    {
        private readonly string m_address;

        public MongoClient(string connectionString)
        {
            this.m_address = connectionString;
        }

        public MongoServer GetServer()
        {
            return new MongoServer(this.m_address);
        }
    }

    public class MongoServer
    {
        private readonly string m_address;

        internal MongoServer(string address)
        {
            this.m_address = address;
        }

        public MongoServerState State { get; private set; }

        public void Connect()
        {
            // Only sets State. The real MongoServer.Connect contacts the server and can throw,
            // which never happens here.
            this.State = MongoServerState.Connected;
        }

        public void Disconnect()
        {
            this.State = MongoServerState.Disconnected;
        }

        public MongoDatabase GetDatabase(string databaseName)
        {
            return new MongoDatabase(this.m_address + "/" + databaseName);
        }
    }

    public class MongoDatabase
    {
        // Every collection of every server, by "address/database/collection"
        private static readonly ConcurrentDictionary<string, List<string>> Collections = new ConcurrentDictionary<string, List<string>>();
        private readonly string m_key;

        internal MongoDatabase(string key)
        {
            this.m_key = key;
        }

        public MongoCollection GetCollection(string collectionName)
        {
            return new MongoCollection(this.Documents(collectionName));
        }

        public MongoCollection<T> GetCollection<T>(string collectionName)
        {
            return new MongoCollection<T>(this.Documents(collectionName));
        }

        private List<string> Documents(string collectionName)
        {
            return Collections.GetOrAdd(this.m_key + "/" + collectionName, key => new List<string>());
        }
    }

    public class MongoCollection
    {
        // The stored documents as JSON; lock it to use it
        internal readonly List<string> Documents;

        internal MongoCollection(List<string> documents)
        {
            this.Documents = documents;
        }

        public WriteConcernResult Insert<TNominalType>(TNominalType document)
        {
            lock (this.Documents)
            {
                this.Documents.Add(JsonSerializer.Serialize(document));
            }
            // Always reports success. The real driver sends the write to the server and throws
            // when an acknowledged write fails.
            return new WriteConcernResult { Ok = true };
        }

        public IEnumerable<WriteConcernResult> InsertBatch<TNominalType>(IEnumerable<TNominalType> documents)
        {
            return documents.Select(document => this.Insert(document)).ToList();
        }
    }

    public class MongoCollection<TDefaultDocument> : MongoCollection
    {
        internal MongoCollection(List<string> documents)
            : base(documents)
        {
        }

        // Reads the collection anew on each enumeration
        internal IEnumerable<TDefaultDocument> Read()
        {
            string[] documents;
            lock (this.Documents)
            {
                documents = this.Documents.ToArray();
            }
            foreach (string document in documents)
            {
                yield return JsonSerializer.Deserialize<TDefaultDocument>(document);
            }
        }
    }

    public class WriteConcernResult
    {
        public bool Ok { get; internal set; }

        public string LastErrorMessage { get; internal set; }

        public bool HasLastErrorMessage
        {
            get { return this.LastErrorMessage != null; }
        }
    }
}

namespace MongoDB.Driver.Linq
{
    public static class LinqExtensionMethods
    {
        public static IQueryable<T> AsQueryable<T>(this MongoCollection<T> collection)
        {
            // The query runs in memory as LINQ to Objects, whereas the real AsQueryable translates
            // it into a server query.
            return collection.Read().AsQueryable();
        }
    }
}
