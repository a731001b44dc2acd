/*
 * Writes error records straight to a log database and queues HTTP records for bulk insertion by
 * BatchSave. All instances share one database handle, one ID generator and one queue, and each use
 * of the handle is taken under the same lock.
 */
using NPoco;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Petal.Framework
{
    public class MySqlLog : IWebLog
    {
        public MySqlLog(string logger = "log", int worker = 0)
        {
            _logger = logger;
            // Double-checked creation means only the first instance's worker sets the shared
            // generator; later worker values are ignored. ShortSnowID throws for a worker outside
            // 0 to 15.
            if (idgen == null)
            {
                lock (_lockObj)
                {
                    if (idgen == null)
                    {
                        idgen = new ShortSnowID(worker, 0);
                    }
                }
            }
        }


        private static readonly object _lockObj = new object();

        private static IUnitOfWorks db = new UnitOfWorks("mylogdb");

        private static ShortSnowID idgen;

        private string _logger { get; set; }

        private static QueueConsume<HttpLog> queue = new QueueConsume<HttpLog>(BatchSave, 100, 10000);

        private static Task BatchSave(List<HttpLog> list)
        {
            // db is one NPoco Database shared by the queue's thread and the callers, so each use is locked.
            lock (_lockObj) db?.InsertBulk<HttpLog>(list);
            return Task.CompletedTask;
        }

        public void Error(ErrorLog data)
        {
            if (db != null)
            {
                data.Id = idgen.NextID();
                data.Date = DateTime.Now;
                data.Logger = _logger;
                lock (_lockObj) db.Create<ErrorLog>(data);
            }
        }

        public void Write(HttpLog data)
        {
            if (db != null)
            {
                // Id and Logger are stamped now, while Date keeps whatever the caller set.
                // BatchSave stores the row later.
                data.Id = idgen.NextID();
                data.Logger = _logger;
                queue.Enqueue(data);
            }
        }

        public Pager<T> GetPage<T>(Para<T> para, string documentname = null) where T : class
        {
            lock (_lockObj) return db.GetPage<T>(para);
        }
    }
}
