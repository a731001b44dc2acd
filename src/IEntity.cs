/*
 * Declares the audit fields and the Ext dictionary that entities share, plus an empty marker
 * interface for observers.
 */
namespace Petal.Interface;

/// <summary>
/// 实体基础字段：创建、修改信息与Ext扩展属性
/// </summary>
public interface IEntity
{
    IDictionary<string, dynamic> Ext { get; set; }
    int? CreatedBy { get; set; }
    DateTime? CreatedDate { get; set; }
    int? UpdatedBy { get; set; }
    DateTime? UpdatedDate { get; set; }
}

/// <summary>
/// 缓存同步的观察者
/// </summary>
public interface IObserver
{
}
