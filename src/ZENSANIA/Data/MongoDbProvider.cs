/*
 * Wraps a MongoDB client so callers can insert documents and run LINQ queries against one
 * configured database. Assigning the connection string parses it, disconnects any live server and
 * builds a new client, while the server object is fetched lazily and cached until the next
 * assignment. Each document type maps to a collection named after its lowercased type name.
 * Insert, batch insert and query entry points open the connection when needed and close it again
 * only if they were the ones that opened it, leaving a connection the caller already opened
 * untouched.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

namespace ZENSANIA.Data
{
    public class MongoDbProvider : IStructDbProvider
    {
        // 私有成员
        private string _connectionString = string.Empty;
        /// <summary>
        /// Replaced every time ConnectionString is assigned; m_mongoServer is derived from it and
        /// cached.
        /// </summary>
        private MongoClient m_mongoClient = null;
        private MongoServer m_mongoServer = null;
        private string m_dbName;

        public MongoDbProvider()
        {
            // Runs the setter while the client is still null, so no disconnect is attempted;
            // DbName is set afterwards and overrides anything parsed from the string.
            this.ConnectionString = "mongodb://mongo.example:27017";
            this.DbName = "placeholder_db";
            this.m_mongoClient = new MongoClient(this.ConnectionString);
        }

        // 属性成员
        public string ConnectionString
        {
            get { return this._connectionString; }
            set
            {
                this._connectionString = value;
                // 解析存储库名
                if (this._connectionString.Length > 0)
                {
                    // Parsing runs before the old server is dropped, so DbName can change even if
                    // the disconnect below throws.
                    this.ParseMongo();
                }
                // 清除
                if (null != this.m_mongoClient)
                {
                    // GetMongo still returns the server of the old client here, because
                    // m_mongoServer is only cleared after the new client is built.
                    if ((this.GetMongo().State == MongoServerState.Connected
                         || this.GetMongo().State == MongoServerState.ConnectedToSubset)
                        && (!string.IsNullOrEmpty(this._connectionString)))
                    {
                        this.GetMongo().Disconnect();
                    }
                }
                this.m_mongoClient = new MongoClient(this._connectionString);
                // Clearing the cache forces GetMongo to ask the new client for its server on next
                // use.
                this.m_mongoServer = null;
            }
        }

        public string DbName
        {
            get { return this.m_dbName; }
            set { this.m_dbName = value; }
        }

        /// <summary>
        /// 解析MongoDB 连接字符串的Server和Database
        /// </summary>
        private void ParseMongo()
        {
            var EPATTERN = new Regex(@"^(.+)://(.+)::(.+)$");
            string type, name;
            // Segments are separated by ';'. Those that do not match the pattern are skipped, and
            // a later database segment overwrites DbName.
            var connSetting = this.ConnectionString.Split(new char[] { ';' });
            for (int i = 0; i < connSetting.Length; i++)
            {
                Match match = EPATTERN.Match(connSetting[i]);
                if (match.Success)
                {
                    type = match.Groups[1].Value;
                    name = match.Groups[2].Value;
                    if (string.Compare(type, "server", true) == 0)
                    {
                        continue;
                    }
                    if (string.Compare(type, "database", true) == 0)
                    {
                        this.DbName = name;
                    }
                }
            }
        }

        //连接MongoDB数据库
        public void Connect()
        {
            GetMongo().Connect();
        }

        ///<summary>   
        /// 关闭数据库连接   
        ///</summary>   
        public void Close()
        {
            GetMongo().Disconnect();
        }
        /// <summary>
        /// 判断连接状态是否打开
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // A connection to only part of a replica set still counts as open.
                return GetMongo().State == MongoServerState.Connected
                    || GetMongo().State == MongoServerState.ConnectedToSubset;
            }
        }

        // 获取数据实例
        public MongoServer GetMongo()
        {
            // Lazily created and reused until ConnectionString is reassigned.
            if (null == this.m_mongoServer)
            {
                this.m_mongoServer = this.m_mongoClient.GetServer();
            }
            return this.m_mongoServer;
        }

        //获取MongoDB数据库
        public MongoDatabase GetDatabase(string dbName)
        {
            return GetMongo().GetDatabase(dbName);
        }

        //获取MongoDB数据库
        public static MongoDatabase GetDatabase(MongoServer server, string dbName)
        {
            return server.GetDatabase(dbName);
        }

        //获取数据集合（非强类型）
        public static MongoCollection GetCollection(MongoDatabase db, string collectionName)
        {
            return db.GetCollection(collectionName);
        }

        //获取数据集合（强类型）
        public static MongoCollection GetCollection<T>(MongoDatabase db)
            where T : class
        {
            return db.GetCollection<T>(GetClassName<T>());
        }

        //获取数据集合（强类型）
        public static MongoCollection GetCollection<T>(MongoDatabase db, string collectionName)
            where T : class
        {
            return db.GetCollection<T>(collectionName);
        }

        //获取类名
        private static string GetClassName<T>()
            where T : class
        {
            // For a type named UserInfo the collection is "userinfo".
            return typeof(T).Name.ToLower();
        }

        //插入
        public void Insert<T>(T item)
            where T : class
        {
            // Remembers whether the caller already held the connection, so the finally block
            // closes only a connection this method opened.
            bool is_open = this.IsOpen;
            if (!this.IsOpen)
            {
                this.Connect();
            }
            try
            {
                var server = GetMongo();
                var db = server.GetDatabase(this.DbName);
                var collection = db.GetCollection<T>(GetClassName<T>());
                var writeResult = collection.Insert(item);
                // A failed result without an error message does not throw.
                if (!writeResult.Ok && writeResult.HasLastErrorMessage)
                {
                    throw new Exception(writeResult.LastErrorMessage);
                }
            }
            finally
            {
                if (!is_open)
                {
                    this.Close();
                }
            }
        }

        //批量插入，支持IEnumerable
        public void InsertBatch<T>(IEnumerable<T> documents)
            where T : class
        {
            bool is_open = this.IsOpen;
            if (!this.IsOpen)
            {
                this.Connect();
            }
            try
            {
                var server = GetMongo();
                var database = server.GetDatabase(this.DbName);
                var collection = database.GetCollection<T>(GetClassName<T>());
                var writeConcernResults = collection.InsertBatch<T>(documents);
                // Only the first failing result's message is reported; a failure whose message is
                // null or empty passes silently.
                string lastErrorMessage = writeConcernResults.Where(writeConcernResult => (!writeConcernResult.Ok))
                    .Select(writeConcernResult => writeConcernResult.LastErrorMessage).FirstOrDefault();
                if (!string.IsNullOrEmpty(lastErrorMessage))
                {
                    throw new Exception(lastErrorMessage);
                }
            }
            finally
            {
                if (!is_open)
                {
                    this.Close();
                }
            }
        }

        //查询对象列表，支持lambda表达式
        public List<T> List<T>(Expression<Func<T, bool>> where, int skip, int take)
            where T : class
        {
            using (var db = this.Linq<T>())
            {
                IQueryable<T> query = db.Queryable.Where(where);
                // Zero or negative values disable paging, so skip 20 and take 10 return items 21
                // to 30, while take 0 returns every match after the skip.
                if (skip > 0)
                {
                    query = query.Skip(skip);
                }
                if (take > 0)
                {
                    query = query.Take(take);
                }
                // The query runs here, inside the using block, so results are fetched before the
                // wrapper is disposed.
                return query.ToList<T>();
            }
        }

        //查询单个对象，支持lambda表达式
        public T Single<T>(Expression<Func<T, bool>> where)
            where T : class
        {
            using (var db = this.Linq<T>())
            {
                // Returns null when nothing matches, because T is a reference type.
                return db.Queryable.Where(where).FirstOrDefault();
            }
        }

        //开放linq查询接口
        public IQueryableWarp<T> Linq<T>()
              where T : class
        {
            // The wrapper gets this provider so it can act on the connection after the caller is
            // done with it.
            QueryableWarp<T> ret = new QueryableWarp<T>(this);
            bool is_open = this.IsOpen;
            if (!this.IsOpen)
            {
                this.Connect();
            }
            try
            {
                var server = GetMongo();
                var database = server.GetDatabase(this.DbName);
                var collection = database.GetCollection<T>(GetClassName<T>());
                ret.Queryable = collection.AsQueryable<T>();
                // On success the connection stays open for the returned queryable, since its
                // queries run later.
                return ret;
            }
            catch (Exception)
            {
                // On failure the connection is closed only if this call opened it, and the
                // exception is rethrown unchanged.
                if (!is_open)
                {
                    this.Close();
                }
                throw;
            }
        }



    }
}
