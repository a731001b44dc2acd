/*
 * Binds NPocoDB to IUnitOfWorks, using the "basis" connection by default. SaveBase stamps the
 * audit fields through SetBase before NPoco's Save chooses between insert and update.
 */
using Petal.Interface;

namespace Petal.Framework;

/// <summary>
/// 按连接名创建的NPocoDB工作单元
/// </summary>
public class UnitOfWorks : NPocoDB, IUnitOfWorks
{
    public UnitOfWorks(string conn = "basis") : base(conn)
    {
    }

    List<T> IUnitOfWorks.Query<T>() => Fetch<T>();

    void IUnitOfWorks.InsertBulk<T>(IEnumerable<T> pocos) => InsertBulk(pocos);

    public object Create<T>(T poco) => Insert(poco);

    public Result SaveBase<T>(T data, int userID) where T : IEntity
    {
        Save(data.SetBase(userID));
        return data.ToResult();
    }
}
