/*
 * Declares Connect and Close, which open and end a database session.
 */
namespace ZENSANIA.Data
{
    /// <summary>
    /// 结构化数据库提供者
    /// </summary>
    public interface IStructDbProvider
    {
        void Connect();

        void Close();
    }
}
