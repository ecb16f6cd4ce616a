/*
 * Pairs a LINQ queryable over a stored collection with the provider that produced it, so disposing
 * the wrapper closes that provider's connection. The provider's Linq method fills Queryable and
 * returns the wrapper with the connection still open; the caller enumerates Queryable and then
 * disposes. Dispose, called directly or by the finalizer, closes the provider at most once,
 * guarded by isDisposed.
 */
using System;
using System.Linq;

namespace ZENSANIA.Data
{
    public partial class QueryableWarp<T> : IQueryableWarp<T>, IDisposable
        where T:class
    {
        IStructDbProvider dbProvider;
        bool isDisposed;
        IQueryable<T> queryable;

        public QueryableWarp(IStructDbProvider dbProvider)
        {
            this.dbProvider = dbProvider;
        }

        ~QueryableWarp() {
            Dispose();
        }

        internal IStructDbProvider GetProvider()
        {
            return dbProvider;
        }

        internal void SetProvider(IStructDbProvider value)
        {
            dbProvider = value;
        }

        internal bool IsDisposed()
        {
            return isDisposed;
        }

        internal void SetDisposed(bool value)
        {
            isDisposed = value;
        }

        /// <summary>
        /// 可查询对象
        /// </summary>
        public IQueryable<T> Queryable
        {
            get { return queryable; }
            internal set { queryable = value; }
        }

        public void Dispose()
        {
            if (dbProvider != null)
            {
                if (!isDisposed)
                {
                    // Errors from Close are swallowed so Dispose, which also runs from the
                    // finalizer, does not throw; the flag is set either way.
                    try
                    {
                        dbProvider.Close();
                    }
                    catch
                    {
                    }
                    isDisposed = true;
                }
            }
        }

    }
}
