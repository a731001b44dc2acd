using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Petal.Framework
{
    /// <summary>
    /// 队列消费类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class QueueConsume<T> : IDisposable
    {
        private readonly Task _consumeTask;
        private readonly BlockingCollection<T> _queue;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        //消费函数
        private readonly Func<List<T>, Task> _consumeAction;
        /// <summary>
        /// A batch is handed on when it reaches the batch size (100 by default) or the queue becomes empty, so bursts are
        /// grouped while single items are not held back.
        /// </summary>
        private const int BatchSize = 100; // 定义批量获取数据的大小
        private readonly int _batchSize;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="consumeAction">批量消费函数</param>
        /// <param name="batchSize">批量大小</param>
        /// <param name="capacity">队列容量，0为不限</param>
        public QueueConsume(Func<List<T>, Task> consumeAction, int batchSize = BatchSize, int capacity = 0)
        {
            this._consumeAction = consumeAction;
            this._batchSize = batchSize;
            this._queue = capacity > 0 ? new BlockingCollection<T>(capacity) : new BlockingCollection<T>();
            this._consumeTask = Task.Run(ConsumeLoop);
        }

        /// <summary>
        /// 入队
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(T item)
        {
            this._queue.Add(item);
        }

        /// <summary>
        /// 队列消费
        /// </summary>
        /// <returns></returns>
        private async Task ConsumeLoop()
        {
            var batch = new List<T>();
            while (!this._queue.IsCompleted)
            {
                try
                {
                    // The one-second wait means a partial batch left after a failed take is
                    // flushed within about a second; once Dispose completes adding, the take
                    // returns at once and the loop ends when the queue is empty.
                    if (this._queue.TryTake(out T item, 1000, this._cts.Token))
                    {
                        batch.Add(item);
                        if (batch.Count >= this._batchSize ||
                            this._queue.Count == 0)
                        {
                            await this.ProcessBatch(batch);
                            batch.Clear();
                        }
                    }
                    else if (batch.Count > 0)
                    {
                        await this.ProcessBatch(batch);
                        batch.Clear();
                    }
                }
                catch (OperationCanceledException opex)
                {
                    LogHelper.Error(opex, null);
                    break;
                }
            }

            // 处理剩余的批量数据
            if (batch.Count > 0)
            {
                await this.ProcessBatch(batch);
            }
        }

        /// <summary>
        /// 处理批量执行
        /// </summary>
        /// <param name="batch"></param>
        /// <returns></returns>
        private async Task ProcessBatch(List<T> batch)
        {
            try
            {
                //批量执行
                await this._consumeAction(batch);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a failing batch is never retried and the loop keeps
                // running.
                LogHelper.Error(ex, $"批量出错:{batch.ToJson()}");
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Items already queued are still taken and processed before Dispose returns.
            this._queue.CompleteAdding();
            this._consumeTask.Wait();
            this._queue.Dispose();
            this._cts.Dispose();
        }
    }
}
