// Stand-in for the SequoiaDB .NET driver with its LINQ layer, and for a SequoiaDB server: collection
// spaces and their documents are kept as JSON in this process, keyed by server address (the
// connection string), collection space and collection, so they outlive a client. The sign-in takes
// the credentials as given. Only the members that ZENSANIA.Data.NoSQL calls are here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using SequoiaDB.Driver.Linq;

namespace SequoiaDB.Driver
{
    public class Connection
    {
        private bool _Closed;

        public bool IsClosed()
        {
            return _Closed;
        }

        internal void Close()
        {
            _Closed = true;
        }
    }

    public class Sequoiadb
    {
        // Every collection space of every server, by "address/space"
        private static readonly ConcurrentDictionary<string, CollectionSpace> Spaces = new ConcurrentDictionary<string, CollectionSpace>();
        private readonly string _Address;

        public Sequoiadb(string connString)
        {
            _Address = connString;
        }

        /// <summary>
        /// Null until the first Connect.
        /// </summary>
        public Connection Connection { get; private set; }

        public void Connect(string username, string password)
        {
            Connection = new Connection();
        }

        public void Disconnect()
        {
            Connection.Close();
        }

        public bool IsCollectionSpaceExist(string csName)
        {
            return Spaces.ContainsKey(_Address + "/" + csName);
        }

        public CollectionSpace GetCollecitonSpace(string csName)
        {
            CollectionSpace cs;
            if (!Spaces.TryGetValue(_Address + "/" + csName, out cs))
            {
                throw new InvalidOperationException("Collection space does not exist: " + csName);
            }
            return cs;
        }

        public CollectionSpace CreateCollectionSpace(string csName)
        {
            CollectionSpace cs = new CollectionSpace();
            if (!Spaces.TryAdd(_Address + "/" + csName, cs))
            {
                throw new InvalidOperationException("Collection space exists: " + csName);
            }
            return cs;
        }
    }

    public class CollectionSpace
    {
        private readonly ConcurrentDictionary<string, List<string>> _Collections = new ConcurrentDictionary<string, List<string>>();

        public DBCollection GetCollection(string collectionName)
        {
            return new DBCollection(Documents(collectionName));
        }

        /// <summary>
        /// The collection is named after T.
        /// </summary>
        public DBCollection<T> GetCollection<T>()
        {
            return GetCollection<T>(typeof(T).Name);
        }

        public DBCollection<T> GetCollection<T>(string collectionName)
        {
            return new DBCollection<T>(Documents(collectionName));
        }

        private List<string> Documents(string collectionName)
        {
            return _Collections.GetOrAdd(collectionName, name => new List<string>());
        }
    }

    public class DBCollection
    {
        // The stored documents as JSON; lock it to use it
        internal readonly List<string> Documents;

        internal DBCollection(List<string> documents)
        {
            Documents = documents;
        }
    }
}

namespace SequoiaDB.Driver.Linq
{
    public class DBCollection<T> : DBCollection
    {
        internal DBCollection(List<string> documents)
            : base(documents)
        {
        }

        public void Insert(T item)
        {
            lock (Documents)
            {
                Documents.Add(JsonSerializer.Serialize(item));
            }
        }

        public void BulkInsert(IEnumerable<T> items, int flag)
        {
            foreach (T item in items)
            {
                Insert(item);
            }
        }

        /// <summary>
        /// Each matching document takes the item's values.
        /// </summary>
        public void Update(T item, Expression<Func<T, bool>> where)
        {
            Change(where, document => item);
        }

        /// <summary>
        /// Each matching document takes the members that the updater's object initializer assigns,
        /// computed from that document, and keeps the others.
        /// </summary>
        public void Update(Expression<Func<T, T>> updater, Expression<Func<T, bool>> where)
        {
            Func<T, T> update = updater.Compile();
            IEnumerable<PropertyInfo> assigned = ((MemberInitExpression)updater.Body).Bindings.Select(binding => (PropertyInfo)binding.Member);
            Change(where, document =>
            {
                T updated = update(document);
                foreach (PropertyInfo property in assigned)
                {
                    property.SetValue(document, property.GetValue(updated));
                }
                return document;
            });
        }

        public void Delete(Expression<Func<T, bool>> where)
        {
            Change(where, document => default(T));
        }

        /// <summary>
        /// The collection is read when the query is enumerated, not when it is made.
        /// </summary>
        public IQueryable<T> AsQueryable()
        {
            return Read().AsQueryable();
        }

        private IEnumerable<T> Read()
        {
            string[] documents;
            lock (Documents)
            {
                documents = Documents.ToArray();
            }
            foreach (string document in documents)
            {
                yield return JsonSerializer.Deserialize<T>(document);
            }
        }

        // Replaces each matching document with what change returns, or removes it for null
        private void Change(Expression<Func<T, bool>> where, Func<T, T> change)
        {
            Func<T, bool> match = where.Compile();
            lock (Documents)
            {
                for (int i = Documents.Count - 1; i >= 0; i--)
                {
                    T document = JsonSerializer.Deserialize<T>(Documents[i]);
                    if (match(document))
                    {
                        T changed = change(document);
                        if (changed == null)
                        {
                            Documents.RemoveAt(i);
                        }
                        else
                        {
                            Documents[i] = JsonSerializer.Serialize(changed);
                        }
                    }
                }
            }
        }
    }
}
