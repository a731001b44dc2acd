/*
 * Tree node with a recursive builder that groups all nodes by parent once and then fills each
 * node's Children from that lookup.
 */
namespace Petal.Framework;

/// <summary>
/// 树节点
/// </summary>
public class TreeModel
{
    public string Label { get; set; }
    public int Value { get; set; }
    public int? Parent { get; set; }
    public string Path { get; set; }
    public List<TreeModel> Children { get; set; }

    /// <summary>
    /// 取父级为parent的节点（null为根0），逐级构建子节点
    /// </summary>
    public static List<TreeModel> Build(IEnumerable<TreeModel> items, int? parent)
    {
        // A null Parent counts as 0, so parentless items join the roots whether the caller passes
        // null or 0.
        return Build(items.ToLookup(t => t.Parent ?? 0), parent ?? 0);
    }

    private static List<TreeModel> Build(ILookup<int, TreeModel> children, int parent)
    {
        // A lookup gives an empty sequence for an absent key, so leaf nodes get an empty Children
        // list rather than null.
        var nodes = children[parent].ToList();
        foreach (var node in nodes)
        {
            node.Children = Build(children, node.Value);
        }

        return nodes;
    }
}
