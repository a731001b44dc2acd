/*
 * Builds name paths and UI trees for tree entities, keeps their stored ID paths consistent, and
 * fills the audit fields and the free-form Ext bag on entities. A path is a chain of IDs that each
 * end in "/", such as "1/4/12/". BuildPathName turns one into a chain of names by looking up each
 * ID in a list of the same entities. BuildTreePath rewrites the stored paths of a node and its
 * subtree. SaveTree runs the save, then the path repair, then clears the cache for the type, in
 * that order.
 */
using System.Dynamic;
using Newtonsoft.Json;
using Petal.Interface;

namespace Petal.Framework;

public static class EntityExtension
{
    #region 树结构

    public static void SetPathName<T>(this T item) where T : TreeEntity
    {
        // If the cache holds no entity with this ID, PathName becomes null.
        item.PathName = CacheManager.Find<T>(item.ID)?.PathName;
    }

    public static string BuildPathName<T>(List<T> list, T data) where T : TreeEntity
    {
        // An ID missing from list adds an empty segment, because string.Join writes a null name as
        // empty text. With "1/4/" and only ID 4 in list, the result is "/Name4". A null Path gives
        // a null PathName.
        data.PathName = data.Path?.IntSplit("/")
            .Select(t => list.FirstOrDefault(g => g.ID == t)?.Name).ToJoin("/");
        return data.PathName;
    }

    public static List<T> BuildPathName<T>(this List<T> list) where T : TreeEntity
    {
        foreach (var item in list)
        {
            // Each item is looked up in this same list, so the list must hold every ancestor for
            // the names to be complete.
            item.PathName = item.Path?.IntSplit("/")
                .Select(t => list.FirstOrDefault(g => g.ID == t)?.Name).ToJoin("/");
        }

        return list;
    }

    public static IEnumerable<TreeModel> BuildTree<T>(this IEnumerable<T> list, int? parent = null,
        Action<TreeModel, T> action = null) where T : TreeEntity
    {
        // Select is lazy, so action runs only when TreeModel.Build enumerates the items, not here.
        var items = list.Select(t =>
        {
            var item = new TreeModel
            {
                Label = t.Name,
                Value = t.ID,
                Parent = t.ParentID,
                Path = t.Path
            };
            action?.Invoke(item, t);
            return item;
        });
        return TreeModel.Build(items, parent);
    }

    public static IEnumerable<TreeModel> BuildFullTree(this IEnumerable<TreeEntity> list)
    {
        var newList = list.Select(t => new TreeModel
        {
            Label = t.Name,
            Value = t.ID,
            Parent = list.Any(g => g.ID == t.ParentID) ? t.ParentID : 0,
            Path = t.Path
        });

        return TreeModel.Build(newList, 0);
    }

    public static void BuildTreePath<T>(this IUnitOfWorks works, T data, List<T> list = null) where T : TreeEntity
    {
        // A root's path is just "ID/", and a child's path must end in "/ParentID/ID/" or be
        // "ParentID/ID/", so a parent ID that is only the tail of another ID does not match.
        var pathPrefix = data.ParentID == 0 ? "" : data.ParentID + "/";
        // With ID 12, ParentID 4 and Path "1/4/12/", the test string "/1/4/12/" ends in "/4/12/",
        // so nothing is rewritten.
        if (data.Path.IsNullOrEmpty() || !("/" + data.Path).EndsWith("/" + pathPrefix + data.ID + "/") ||
            (data.ParentID == 0 && data.Path != data.ID + "/"))
        {
            list = list ?? works.Query<T>();
            // The set holds the node itself, its direct children, and every row whose path starts
            // with the node's old path.
            var subtree = list.Where(t => t.ID == data.ID || t.ParentID == data.ID ||
                                         (!data.Path.IsNullOrEmpty() && !t.Path.IsNullOrEmpty() &&
                                          t.Path.StartsWith(data.Path)))
                .OrderBy(t => t.Path);
            // Each new path is the parent's current Path in list plus the item's ID. A descendant
            // therefore gets the new prefix only if its parent was rewritten earlier in this loop.
            // Ordering by the old path puts each path before the longer paths that start with it.
            foreach (var item in subtree)
            {
                var parent = list.FirstOrDefault(t => t.ID == item.ParentID);
                // A parent that is not in list gives null plus the ID, which is "ID/", a root
                // path.
                item.Path = parent?.Path + item.ID + "/";
                works.Update(item, t => t.Path);
                if (item.ID == data.ID)
                {
                    // data may be a different instance from the row in list, so the rebuilt path
                    // is copied back to it.
                    data.Path = item.Path;
                }
            }
        }
    }

    public static Result SaveTree<T>(this IUnitOfWorks works, T data, int userID) where T : TreeEntity
    {
        // The path is repaired after the save because BuildTreePath reads data.ID and the stored
        // rows. The cache is cleared last so later reads see the new paths.
        var result = works.SaveBase(data, userID);
        BuildTreePath(works, data);
        CacheManager.Remove<T>();
        return result;
    }

    public static Func<IUnitOfWorks, List<T>> TreeCacheData<T>() where T : TreeEntity
    {
        // Returns a loader rather than data. Each call queries all rows, fills PathName from those
        // same rows, and sorts them by Sort.
        return works => works.Query<T>().BuildPathName().OrderBy(o => o.Sort).ToList();
    }

    #endregion

    #region Ext扩展属性

    public static IDictionary<string, dynamic> GetExt(this IEntity data)
    {
        // The ExpandoObject is created on first use and stored in data.Ext, so later calls add to
        // the same bag.
        return data.Ext ?? (data.Ext = new ExpandoObject());
    }

    #endregion

    /// <summary>
    /// Null data is returned unchanged. The Updated fields are always overwritten. The Created
    /// fields are set only while they are null, so on the first save the creation time equals the
    /// update time.
    /// </summary>
    public static T SetBase<T>(this T data, int userID) where T : IEntity
    {
        if (data != null)
        {
            data.UpdatedBy = userID;
            data.UpdatedDate = DateTime.Now;
            data.CreatedBy = data.CreatedBy ?? userID;
            data.CreatedDate = data.CreatedDate ?? data.UpdatedDate;
        }

        return data;
    }

    public static IEntity SetExt(this IEntity data, string prop, object val)
    {
        var dic = data.GetExt();
        dic[prop] = val;
        return data;
    }

    public static IEntity SetEnum<T>(this IEntity data, string prop, int val) where T : Enum
    {
        var dic = data.GetExt();
        // Stores the member's description text, not the number. A value that matches no member
        // stores null.
        dic[prop] = EnumHelper.GetEnumDesc<T>(val);
        return data;
    }

    public static IEntity SetEnum<T>(this IEntity data, string prop, T? val) where T : struct, Enum
    {
        var dic = data.GetExt();
        dic[prop] = EnumHelper.GetEnumDesc<T>(val);
        return data;
    }

    public static IEntity SetEnum<T>(this IEntity data, string prop, T val) where T : Enum
    {
        var dic = data.GetExt();
        dic[prop] = EnumHelper.GetEnumDesc<T>(val);
        return data;
    }
}
