/*
 * Declares a key-based cache: typed reads, writes with a cache time defaulting to 30, removal by
 * key or key predicate, and observer subscription per channel.
 */
using System.Collections.Generic;
using Petal.Interface;

namespace Petal.Framework
{
    public interface ICacheManager
    {
        T Get<T>(string key);
        void Set(string key, object data, int cacheTime = 30);
        bool TryGet<T>(string key, out T data);
        bool IsSet(string key);
        void Remove(string key);
        List<string> GetKeys();
        void RemoveBy(System.Func<string, bool> pattern);
        void Clear();
        void UseObserver(IObserver observer, string channel);
    }
}
