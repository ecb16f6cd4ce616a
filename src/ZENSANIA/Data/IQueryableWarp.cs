/*
 * Exposes a LINQ query and, through IDisposable, lets a using block end the session the query
 * reads from.
 */
using System;
using System.Linq;

namespace ZENSANIA.Data
{
    /// <summary>
    /// Linq查询包装，释放时关闭连接
    /// </summary>
    public interface IQueryableWarp<T> : IDisposable
        where T : class
    {
        IQueryable<T> Queryable { get; }
    }
}
