using System.Collections.Concurrent;

namespace Petal.Framework;

/// <summary>
/// 轻量级并行任务去重锁
/// </summary>
public class ParallelLocker
{
    private ConcurrentDictionary<object, DateTime> runList = new();
    private int _lockMin = 1;

    public ParallelLocker(int lockMin = 1)
    {
        _lockMin = lockMin;
    }

    /// <summary>
    /// Runs the handler synchronously unless the key ran within t minutes.
    /// </summary>
    public bool Run(object val, Action handler, int? time = null)
    {
        var t = time ?? _lockMin;
        // The check and the mark are taken under one lock, so only one caller runs the handler.
        lock (runList)
        {
            if (runList.TryGetValue(val, out var value) && value.AddMinutes(t) >= DateTime.Now)
            {
                return false;
            }

            runList[val] = DateTime.Now;
        }

        handler();
        // If the handler throws, the key stays locked until t minutes pass.
        runList.TryRemove(val, out _);
        return true;
    }
}
