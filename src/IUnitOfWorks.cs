/*
 * Lists the database operations the framework asks of a unit of work. UnitOfWorks implements them
 * over NPoco, and GetPage returns one page of the rows that match a Para.
 */
using System.Linq.Expressions;
using Petal.Interface;

namespace Petal.Framework;

/// <summary>
/// 数据库工作单元
/// </summary>
public interface IUnitOfWorks
{
    /// <summary>
    /// 查询整张表
    /// </summary>
    List<T> Query<T>();
    int Update<T>(T poco, Expression<Func<T, object>> fields);
    /// <summary>
    /// 设置基础字段后新增或修改
    /// </summary>
    Result SaveBase<T>(T data, int userID) where T : IEntity;
    void InsertBulk<T>(IEnumerable<T> pocos);
    object Create<T>(T poco);
    Pager<T> GetPage<T>(Para<T> para) where T : class;
}
