/*
 * Base class for tree rows. The tests show that PathName is built from the names along Path:
 * "1/4/5/" becomes "A/B/C" when those IDs are named A, B and C.
 */
namespace Petal.Interface;

/// <summary>
/// 树结构实体，ParentID为0是根节点，Path为各级ID加"/"，如"1/4/"
/// </summary>
public class TreeEntity : IEntity
{
    public int ID { get; set; }
    public string Name { get; set; }
    public int ParentID { get; set; }
    public string Path { get; set; }
    /// <summary>
    /// 名称路径，由Path计算得出，非数据库列
    /// </summary>
    [BaseIgnore]
    public string PathName { get; set; }
    public int Sort { get; set; }
    public IDictionary<string, dynamic> Ext { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime? CreatedDate { get; set; }
    public int? UpdatedBy { get; set; }
    public DateTime? UpdatedDate { get; set; }
}
