/*
 * Caches one list of tree entities per entity type in a static dictionary, loading it through a
 * new unit of work on the first Find for that type; Remove drops the list so the next Find reloads
 * it.
 */
using System.Collections.Concurrent;
using Petal.Interface;

namespace Petal.Framework;

/// <summary>
/// 树结构数据的内存缓存，首次使用时从数据库加载
/// </summary>
public static class CacheManager
{
    private static readonly ConcurrentDictionary<Type, object> TreeCache = new();

    public static T Find<T>(int id) where T : TreeEntity
    {
        var list = (List<T>) TreeCache.GetOrAdd(typeof(T), _ =>
        {
            using var works = new UnitOfWorks();
            return EntityExtension.TreeCacheData<T>()(works);
        });
        // Returns null when no cached entity has the requested ID.
        return list.FirstOrDefault(t => t.ID == id);
    }

    public static void Remove<T>()
    {
        TreeCache.TryRemove(typeof(T), out _);
    }
}
