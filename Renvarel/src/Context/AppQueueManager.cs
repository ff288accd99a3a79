/*
 * Reads and deletes queued process rows through the shared database context, selecting them by
 * group name, thread id or database name. GetOpenedGroup returns a summary only while some row of
 * the group has not ended, and builds it through GetState, which counts ended rows against all
 * rows. The thread-level reads either filter on the current database name or call the
 * queue_running stored procedure with Dapper on the context's connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.EntityFrameworkCore;

namespace Renvarel.Context
{
    public class AppQueueManager
    {
        readonly SharedDbContext db;

        public AppQueueManager(SharedDbContext db)
        {
            this.db = db;
        }

        public AppQueueState GetOpenedGroup(string groupName)
        {
            // Serves only as an existence test, so the ordering has no effect on the result; the
            // summary is rebuilt by GetState.
            var state = db.AppQueues
                .Where(x => x.GROUP_NAME == groupName && x.PROCESS_END == null)
                .OrderBy(x => x.PROCESS_START)
                .FirstOrDefault();

            if (state == null)
            {
                return null;
            }

            return GetState(groupName);
        }

        public AppQueueState GetState(string groupName)
        {
            var all = db.AppQueues.Where(x => x.GROUP_NAME == groupName).ToArray();
            // Takes any row that has started but not ended; if several are running, no ordering
            // decides which one is picked.
            AppQueue running = db.AppQueues.Where(x => x.GROUP_NAME == groupName && x.PROCESS_START != null && x.PROCESS_END == null).FirstOrDefault();
            // With 4 rows of which 3 have ended, Progress is 0.75; an empty group gives 1.0. When
            // no row is running, Label and ItemLabel are null and ItemPogress falls back to 100.
            return new AppQueueState
            {
                GroupName = groupName,
                Progress = all.Length == 0 ? 1.0 : (1.0 * all.Where(x => x.PROCESS_END.HasValue).Count() / all.Length),
                Label = running?.NAME,
                ItemLabel = running?.NOTE,
                ItemPogress = running?.PROCESS_PROGRESS ?? 100
            };
        }

        /// <summary>
        /// Получение состояния потока запуска процессов
        /// items - comma separated QUEUE_ID
        /// </summary>
        public IEnumerable<dynamic> GetThreadStateRunning(string threadId, int userId, string items)
        {
            // Dapper binds the parameters by the property names of the anonymous object, and the
            // procedure decides the shape of the dynamic rows.
            return db.Database.GetDbConnection().Query(
                "exec queue_running @thread_id = @threadId, @user_id = @userId, @items = @items", new { threadId, userId, items }
                );
        }
        
        /// <summary>
        /// Получение состояния потока запуска процессов
        /// </summary>
        public IEnumerable<AppQueue> GetThreadState(string threadId)
        {
            string dbName = db.GetCurrentDbName();
            // Filters on the current database name only and returns rows newest ID first, with MOL
            // loaded.
            return db.AppQueues.Include(x => x.MOL).Where(x => x.DBNAME == dbName).OrderByDescending(x => x.ID).ToArray();
        }

        public bool ClearThreadState(string threadId, int userId, int[] items = null)
        {
            // A null items becomes an empty array, so the Contains condition below matches no ID.
            items ??= Array.Empty<int>();

            string dbName = db.GetCurrentDbName();
            // With threadId "all", rows from any thread whose ID is in items are removed.
            // Otherwise only this thread's rows that belong to userId and carry error text are
            // removed. The method returns true after saving even when no row matched.
            var rows = db.AppQueues
                .Where(x => x.DBNAME == dbName)
                .Where(x => x.THREAD_ID == threadId || threadId == "all")
                .Where(x => threadId == "all" && items.Contains(x.ID) || threadId != "all" && x.MOL_ID == userId && !String.IsNullOrEmpty(x.ERRORS))
                .ToArray();

            db.AppQueues.RemoveRange(rows);
            db.SaveChanges();
            return true;
        }
        
        /// <summary>
        /// Чтение состояния процесса по его идентификатору (QUEUE_ID).
        /// </summary>
        public AppQueue GetQueueState(Guid queueId)
        {
            // Returns null when no row has this key; MOL is loaded eagerly.
            return db.AppQueues.Include(x => x.MOL).FirstOrDefault(x => x.QUEUE_ID == queueId);
        }
    }
}
