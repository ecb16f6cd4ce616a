/*
 * Wraps one SequoiaDB client for storing and querying objects of any class type in a single named
 * collection space. Each data method checks IsOpen, connects with UserName and Password only when
 * needed, resolves the collection space (creating it when absent) and the collection for T, does
 * its work, and in a finally block disconnects only if it was the one that connected, so a
 * connection opened by the caller stays open. Linq differs: on success it leaves the connection
 * open and leaves closing to the returned QueryableWarp's Dispose. ConnectionString must be set
 * before connecting, since its setter creates the client.
 */
using System.Collections.Generic;
using System.Linq;
using SequoiaDB.Driver;
using SequoiaDB.Driver.Linq;

namespace ZENSANIA.Data
{
    /// <summary>
	/// SequoiaDB数据库ORM
	/// </summary>
	public class SequoiaDbProvider : IStructDbProvider
    {
        /// <summary>
        /// The driver client; null until ConnectionString is first set, and replaced by every later
        /// set.
        /// </summary>
        Sequoiadb _SequoiaDb;

        private string _ConnectionString;

        /// <summary>
        /// 数据库连接符
        /// </summary>
        public string ConnectionString
        {
            get { return _ConnectionString; }
            set
            {
                _ConnectionString = value;
                // The old client is disconnected only when it is open and the new string is
                // non-empty; in either case a new client built from the new string replaces it.
                if (_SequoiaDb != null && _SequoiaDb.Connection != null && !_SequoiaDb.Connection.IsClosed() && !string.IsNullOrEmpty(_ConnectionString))
                {
                    _SequoiaDb.Disconnect();
                }
                _SequoiaDb = new Sequoiadb(_ConnectionString);
            }
        }

        private string _Username;

        public string UserName
        {
            get { return _Username; }
            set
            {
                _Username = value;
                // Credentials are read only by Connect, so an open session under the old name is
                // dropped and the next data call reconnects with the new one.
                if (_SequoiaDb != null && _SequoiaDb.Connection != null && !_SequoiaDb.Connection.IsClosed())
                {
                    _SequoiaDb.Disconnect();
                }
            }
        }

        private string _Password;

        public string Password
        {
            get { return _Password; }
            set
            {
                _Password = value;
                if (_SequoiaDb != null && _SequoiaDb.Connection != null && !_SequoiaDb.Connection.IsClosed())
                {
                    _SequoiaDb.Disconnect();
                }
            }
        }

        private string _CollectionSpace;


        /// <summary>
        /// Name of the collection space every data method works in; a change takes effect on the
        /// next call and does not touch the connection.
        /// </summary>
        public string CollectionSpace
        {
            get { return _CollectionSpace; }
            set
            {
                _CollectionSpace = value;
            }
        }

        public bool IsOpen
        {
            get
            {
                // Reports false rather than failing when no client exists yet or the client holds
                // no connection object.
                if (_SequoiaDb == null)
                {
                    return false;
                }

                if (_SequoiaDb.Connection == null)
                {
                    return false;
                }

                return !_SequoiaDb.Connection.IsClosed();
            }
        }

        /// <summary>
        /// Uses whatever UserName and Password hold at call time; ConnectionString must already be
        /// set so that the client exists.
        /// </summary>
        public void Connect()
        {
            _SequoiaDb.Connect(UserName, Password);
        }

        public void Close()
        {
            // Does nothing when no connection is open, so Dispose and the finally blocks can call
            // it without checking first.
            if (IsOpen)
            {
                _SequoiaDb.Disconnect();
            }
        }

        public Sequoiadb GetSequoiaDB() {
            return _SequoiaDb;
        }

        public CollectionSpace GetCollectionSpace(string csName) {
            // Records whether a connection was already open; only a connection opened here is
            // closed in the finally block. When reached from the data methods the connection is
            // already open, so it stays open for them.
            bool isOpendDB = false;
            if (!IsOpen)
            {
                Connect();
            }
            else
            {
                isOpendDB = true;
            }
            try
            {
                return GetCollectionSpace(_SequoiaDb, csName);
            }
            finally
            {
                if (!isOpendDB)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Gets the named space, creating it first when it does not exist, so callers never create
        /// spaces themselves.
        /// </summary>
        static CollectionSpace GetCollectionSpace(Sequoiadb sdb, string csName)
        {
            if (sdb.IsCollectionSpaceExist(csName))
            {
                return sdb.GetCollecitonSpace(csName);
            }
            else
            {
                return sdb.CreateCollectionSpace(csName);
            }
        }

        public static DBCollection GetCollection(CollectionSpace cs, string collectionName)
        {
            return cs.GetCollection(collectionName);
        }

        /// <summary>
        /// Relies on the driver's generic overload to pick the collection for T, the same overload
        /// the data methods below use.
        /// </summary>
        public static DBCollection<T> GetCollection<T>(CollectionSpace cs) where T : class
        {
            return cs.GetCollection<T>();
        }

        public static DBCollection<T> GetCollection<T>(CollectionSpace cs, string collectionName) where T : class
        {
            return cs.GetCollection<T>(collectionName);
        }

        public void Insert<T>(T item) where T : class
        {
            // Captured before connecting so the finally block closes only a connection this call
            // opened.
            bool isOpendDB = IsOpen;
            if (!IsOpen)
            {
                Connect();
            }

            try
            {
                CollectionSpace cs = GetCollectionSpace(this.CollectionSpace);
                DBCollection<T> dbCollection = cs.GetCollection<T>();
                dbCollection.Insert(item);
            }
            finally
            {
                if (!isOpendDB)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// All documents go to the collection for T in a single driver bulk call; connection
        /// handling matches Insert.
        /// </summary>
        public void InsertBatch<T>(IEnumerable<T> documents) where T : class
        {
            bool isOpendDB = IsOpen;
            if (!IsOpen)
            {
                Connect();
            }

            try
            {
                CollectionSpace cs = GetCollectionSpace(this.CollectionSpace);
                DBCollection<T> dbCollection = cs.GetCollection<T>();
                dbCollection.BulkInsert(documents, 0);
            }
            finally
            {
                if (!isOpendDB)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Passes the item and the filter func to the driver's Update on the collection for T.
        /// </summary>
        public void Update<T>(T item,System.Linq.Expressions.Expression<System.Func<T, bool>> func) where T : class
        {
            bool isOpendDB = IsOpen;
            if (!IsOpen)
            {
                Connect();
            }

            try
            {
                CollectionSpace cs = GetCollectionSpace(this.CollectionSpace);
                DBCollection<T> dbCollection = cs.GetCollection<T>();
                dbCollection.Update(item, func);
            }
            finally
            {
                if (!isOpendDB)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Variant taking an updater expression that maps a T to a T instead of a full item;
        /// connection handling matches the other data methods.
        /// </summary>
        public void Update<T>(System.Linq.Expressions.Expression<System.Func<T, T>> updater, System.Linq.Expressions.Expression<System.Func<T, bool>> func) where T : class
        {
            bool isOpendDB = IsOpen;
            if (!IsOpen)
            {
                Connect();
            }

            try
            {
                CollectionSpace cs = GetCollectionSpace(this.CollectionSpace);
                DBCollection<T> dbCollection = cs.GetCollection<T>();
                dbCollection.Update(updater, func);
            }
            finally
            {
                if (!isOpendDB)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Deletes from the collection for T whatever the driver matches with func, opening and
        /// closing the connection as the other data methods do.
        /// </summary>
        public void Delete<T>(System.Linq.Expressions.Expression<System.Func<T, bool>> func) where T : class
        {
            bool isOpendDB = IsOpen;
            if (!IsOpen)
            {
                Connect();
            }

            try
            {
                CollectionSpace cs = GetCollectionSpace(this.CollectionSpace);
                DBCollection<T> dbCollection = cs.GetCollection<T>();
                dbCollection.Delete(func);
            }
            finally
            {
                if (!isOpendDB)
                {
                    Close();
                }
            }
        }

        public List<T> List<T>(System.Linq.Expressions.Expression<System.Func<T, bool>> where, int skip, int take) where T : class
        {
            bool isOpendDB = IsOpen;
            if (!IsOpen)
            {
                Connect();
            }

            try
            {
                CollectionSpace cs = GetCollectionSpace(this.CollectionSpace);
                DBCollection<T> dbCollection = cs.GetCollection<T>();
                // Filtering comes before paging: with skip 20 and take 10, matches 21 through 30
                // are returned. ToList runs the query here, while the connection is still open and
                // before the finally block may close it.
                return dbCollection.AsQueryable().Where(where).Skip(skip).Take(take).ToList();
            }
            finally
            {
                if (!isOpendDB)
                {
                    Close();
                }
            }
        }

        public T Single<T>(System.Linq.Expressions.Expression<System.Func<T, bool>> where) where T:class
        {
            bool isOpendDB = IsOpen;
            if (!IsOpen)
            {
                Connect();
            }

            try
            {
                CollectionSpace cs = GetCollectionSpace(this.CollectionSpace);
                DBCollection<T> dbCollection = cs.GetCollection<T>();
                // Returns the first match, or null when nothing matches since T is a class;
                // several matches are not an error.
                return dbCollection.AsQueryable().Where(where).FirstOrDefault();
            }
            finally
            {
                if (!isOpendDB)
                {
                    Close();
                }
            }
        }

        public IQueryableWarp<T> Linq<T>() where T : class
        {
            // Created first so the wrapper already holds this provider when its queryable is
            // attached.
            QueryableWarp<T> queryableWarp = new QueryableWarp<T>(this);
            bool isOpendDB = IsOpen;
            if (!IsOpen)
            {
                Connect();
            }

            try
            {
                // An open connection is kept, since a second Connect would replace it without closing it.
                if (!IsOpen)
                {
                    queryableWarp.GetProvider().Connect();
                }
                CollectionSpace cs = GetCollectionSpace(this.CollectionSpace);
                DBCollection<T> dbCollection = cs.GetCollection<T>();
                // The queryable is not run here but when the caller enumerates it, which is why
                // the connection is left open on success.
                queryableWarp.Queryable = dbCollection.AsQueryable();
                return queryableWarp;
            }
            catch
            {
                // On failure the wrapper is never handed out, so a connection this call opened is
                // closed here before the exception is rethrown.
                if (!isOpendDB)
                {
                    Close();
                }
                throw;
            }

        }
    }
}
