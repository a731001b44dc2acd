/*
 * Provides two ID generators. ShortIDGen builds a 16-digit decimal from the date and second of
 * day, a per-second sequence and a worker digit. ShortSnowID packs milliseconds since a fixed UTC
 * epoch, a worker id, a per-millisecond sequence and a rotating counter into bits. Both throw when
 * the clock moves backwards, and both keep their last timestamp and sequence as instance state
 * under a lock.
 */
using System;

namespace Petal.Framework
{
    public class ShortIDGen
    {
        private long _lastTimestamp;
        private int _sequence;
        private readonly int _workerId;
        private const int MaxSequence = 9999; // 4位序列的最大值 (0-9999)
        private const int MaxWorkerId = 9;    // 个位WorkerID最大值

        /// <param name="workerId">自定义WorkerID（0-9之间）,不传则随机</param>
        public ShortIDGen(int workerId = 0)
        {
            if (workerId < 0 || workerId > MaxWorkerId)
                throw new ArgumentOutOfRangeException(nameof(workerId), $"WorkerId必须在0-{MaxWorkerId}之间");
            _workerId = workerId;
            _sequence = 0;
            _lastTimestamp = CurrTime();
        }

        /// <summary>
        /// 生成ID（格式：11位时间 + 4位序列号 + 1位WorkerID）
        /// </summary>
        /// <returns></returns>
        public long NextID()
        {
            // The lock makes timestamp and sequence updates atomic per instance. The recursive
            // call below re-enters it, which Monitor permits on the same thread.
            lock (this)
            {
                // CurrTime yields YYMMDD followed by the second of day padded to five digits, at
                // most 86399: 00:01:40 gives 00100. It reads local time, so a backward change of
                // the clock throws below.
                long timestamp = CurrTime();
                // 时间回拨检查
                if (timestamp < _lastTimestamp)
                {
                    throw new InvalidOperationException("检测到系统时钟回退，拒绝生成ID");
                }

                // The timestamp changes once per second, so up to 9999 IDs fit one second. After
                // that, each retry sleeps 1 ms and recurses until the second changes.
                if (timestamp == _lastTimestamp)
                {
                    // 同一时间戳，序列号递增
                    if (_sequence >= MaxSequence)
                    {
                        // 等待下一毫秒
                        Thread.Sleep(1);
                        return NextID();
                    }
                    _sequence++;
                }
                else
                {
                    _sequence = 1; // 新的时间戳，重置序列号
                }

                _lastTimestamp = timestamp;

                // 确定WorkerID：优先使用自定义值，否则使用随机值
                int finalWorkerID = (_workerId > 0) ? _workerId : RandomWorkerID();
                if (finalWorkerID < 0 || finalWorkerID > MaxWorkerId)
                {
                    throw new InvalidOperationException($"无效的WorkerID: {finalWorkerID}，必须在0-{MaxWorkerId}之间");
                }

                // 组合全局唯一ID：11位时间戳 + 4位序列号 + 1位WorkerID
                return Convert.ToInt64($"{timestamp}{_sequence:D4}{finalWorkerID:D1}");
            }
        }

        private int RandomWorkerID()
        {
            // Random is not thread-safe, so the shared static instance is used under a lock.
            // Instance locks alone would not exclude other instances.
            lock (_random)
            {
                return _random.Next(0, MaxWorkerId + 1); // 0-9
            }
        }

        /// <summary>
        /// 获取当前时间的11位数字表示 YYMMDD+秒数（5位）
        /// </summary>
        /// <returns></returns>
        private static long CurrTime()
        {
            // 获取当前日期时间
            DateTime now = DateTime.Now;

            // 格式化年月日部分 (YYMMDD)
            string datePart = now.ToString("yyMMdd");

            // 计算从午夜开始的总秒数
            int totalSeconds = now.Hour * 3600 + now.Minute * 60 + now.Second;

            // 格式化为5位数字，不足补零
            string timePart = totalSeconds.ToString("D5");

            // 组合成11位数字字符串
            return Convert.ToInt64($"{datePart}{timePart}");
        }

        private static readonly Random _random = new Random();
    }

    /// <summary>
    /// Bits from the low end: 6-bit counter, 8-bit sequence, 4-bit worker, then the timestamp at
    /// bit 18, 63 bits in all.
    /// </summary>
    public class ShortSnowID
    {
        // 常量定义
        private const int SequenceBits = 8;    // 序列号位数
        private const int WorkerIdBits = 4;    // 机器id位数
        private const int RandomBits = 6;      // 随机数位数
        private const int TimestampBits = 45;     // 时间戳位数
        /// <summary>
        /// These evaluate to 15 and 255: all ones in the low 4 and 8 bits.
        /// </summary>
        private const long MaxWorkerId = -1L ^ (-1L << WorkerIdBits);
        private const long MaxSequence = -1L ^ (-1L << SequenceBits);
        /// <summary>
        /// 45 bits of milliseconds span about 1115 years (2^45 ms); after that the masked value
        /// starts again from zero.
        /// </summary>
        private const long TimestampMask = -1L ^ (-1L << TimestampBits);

        // 位运算移动量
        private const int WorkerIdShift = SequenceBits + RandomBits;
        private const int TimestampShift = SequenceBits + WorkerIdBits + RandomBits;
        public long WorkerId { get; protected set; }

        private long _sequence = 0L;
        private long _lastTimestamp = -1L;
        private long _randomCounter = 0L;

        // 使用ReaderWriterLockSlim替代lock提高并发性能
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private static readonly DateTime Epoch = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public ShortSnowID(long workerId, long sequence = 0L)
        {
            // 初始化检查
            if (workerId > MaxWorkerId || workerId < 0)
            {
                throw new ArgumentException(string.Format("worker Id 必须大于0，且不能大于MaxWorkerId： {0}", MaxWorkerId));
            }

            WorkerId = workerId;
            _sequence = sequence;
        }

        // 将方法改为virtual以便子类重写
        public virtual long NextID()
        {
            // 在方法开始时生成随机数，减少锁的持有时间
            long localRandomCounter = Interlocked.Increment(ref _randomCounter) & ((1L << RandomBits) - 1);

            // 使用写锁保证时间戳和序列号的线程安全
            _lock.EnterWriteLock();
            // localRandomCounter is the low 6 bits of a per-instance call counter, not a random
            // value: calls get 1, 2 … 63, 0 and repeat. It is taken outside the write lock.
            try
            {
                long timestamp = GetCurrentTimestamp();

                // 时间回拨检查
                if (timestamp < _lastTimestamp)
                {
                    throw new Exception("系统时钟回拨，拒绝生成ID");
                }

                // 同一毫秒内，序列号递增
                if (timestamp == _lastTimestamp)
                {
                    // The sequence is masked to 0..255. Wrapping to 0 means 256 IDs were issued
                    // this millisecond, so the method waits for the next millisecond and uses
                    // sequence 0 there.
                    _sequence = Interlocked.Increment(ref _sequence) & MaxSequence;

                    // 序列号溢出，等待到下一毫秒
                    if (_sequence == 0)
                    {
                        timestamp = WaitForNextMillisecond(_lastTimestamp);
                    }
                }
                else
                {
                    // 新的毫秒，序列号重置（无竞争，使用Interlocked.Exchange）
                    Interlocked.Exchange(ref _sequence, 0);
                }

                _lastTimestamp = timestamp;
                return GenerateId(timestamp, _sequence, localRandomCounter);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private long GetCurrentTimestamp()
        {
            DateTime now = DateTime.UtcNow;
            return (long)(now - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Timestamp 1000, worker 2, sequence 3 and counter 5 give
        /// (1000&lt;&lt;18)|(2&lt;&lt;14)|(3&lt;&lt;6)|5 = 262144000 + 32768 + 192 + 5 = 262176965.
        /// The mask keeps only the low 45 timestamp bits, so bit 63 stays clear.
        /// </summary>
        private long GenerateId(long timestamp, long sequence, long randomCounter)
        {
            // 限制时间戳范围
            timestamp &= TimestampMask;

            // 生成ID: 时间戳 + 机器ID + 序列号 + 随机数
            return (timestamp << TimestampShift) |
                   (WorkerId << WorkerIdShift) |
                   (sequence << RandomBits) |
                   randomCounter;
        }

        /// <summary>
        /// Busy-waits without sleeping until the UTC clock passes lastTimestamp. It runs inside the
        /// write lock, so other callers wait meanwhile.
        /// </summary>
        private long WaitForNextMillisecond(long lastTimestamp)
        {
            long timestamp;
            do
            {
                timestamp = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
            } while (timestamp <= lastTimestamp);

            return timestamp;
        }

        // 释放资源
        public void Dispose()
        {
            // Disposing the lock makes any later NextID call throw ObjectDisposedException.
            _lock?.Dispose();
        }
    }
}
