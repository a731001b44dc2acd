using System.Collections.Concurrent;

namespace Petal.Framework;

/// <summary>
/// Marks keys as running, and a mark expires after the given number of minutes.
/// </summary>
public class ParallelHelper<T>
{
    private ConcurrentDictionary<T, DateTime> runList = new ConcurrentDictionary<T, DateTime>();
    private int _lockMin = 2;

    public ParallelHelper(int lockMin)
    {
        _lockMin = lockMin;
    }

    public ParallelHelper()
    {
    }

    public int LockedNum => runList.Values.Count(t => t.AddMinutes(_lockMin) > DateTime.Now);

    public bool IsCanRun(T val)
    {
        // Check and set run under one lock; the mark is renewed whenever the key is let run.
        lock (runList)
        {
            if (runList.TryGetValue(val, out var value) && value.AddMinutes(_lockMin) > DateTime.Now)
            {
                return false;
            }

            runList[val] = DateTime.Now;
            return true;
        }
    }

    public void Runed(T val)
    {
        runList.TryRemove(val, out _);
    }
}
