/*
 * Two attributes that column mapping reads: one carries a column prefix plus options for which
 * columns take it, the other marks a property or field that has no database column.
 */
namespace Petal.Interface;

/// <summary>
/// 列名前缀：默认只给ID和基础字段加前缀，AllColumn时给所有列加前缀，Exclude中开头的列除外
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class BaseEntityPreAttribute : Attribute
{
    public BaseEntityPreAttribute(string pre)
    {
        Pre = pre;
    }

    public string Pre { get; set; }
    public bool AllColumn { get; set; }
    public string[] Exclude { get; set; }
}

/// <summary>
/// 非数据库列
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
public class BaseIgnoreAttribute : Attribute
{
}
