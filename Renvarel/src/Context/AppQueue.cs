/*
 * Maps a row of the QUEUES table that describes one queued process: when it was added, started,
 * ended and cancelled, its progress and error text, and a link to the MOL row named by MOL_ID. The
 * constructor stamps ADD_DATE with local time, and LAG_START measures the seconds from that stamp
 * to PROCESS_START. STATE turns the stored fields into a status label. AppQueueState carries the
 * summary of one group as AppQueueManager builds it.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context
{
    [Table("QUEUES")]
    public class AppQueue
    {
        public AppQueue()
        {
            ADD_DATE = DateTime.Now;
        }

        [System.ComponentModel.DataAnnotations.Key]
        public Guid QUEUE_ID { get; set; }   // Ключ очереди
        public int ID { get; set; }  // id процесса для возможности отображения прогресса для пользователей
        public int? PARENT_ID { get; set; }  // id родительского процесса для возможности входа в дочерний процесс
        public string DBNAME { get; set; }  // имя базы с данными (для multi-company)
        public string THREAD_ID { get; set; }     // session_id
        public int PRIORITY_ID { get; set; }    // 0 - low, 1 - high, more value - ...
        public string GROUP_NAME { get; set; }    // a group of process running in one thread
        public DateTime ADD_DATE { get; set; }
        public int MOL_ID { get; set; }
        public string NAME { get; set; }
        public string SQL_CMD { get; set; }
        public DateTime? PROCESS_START { get; set; }
        public double? PROCESS_PROGRESS { get; set; }
        public string NOTE { get; set; }
        public string ERRORS { get; set; }
        public DateTime? PROCESS_END { get; set; }
        public DateTime? CANCEL_DATE { get; set; }
        public int? PROCESS_DURATION { get; set; } /* сек */
        public int? TRY_COUNT { get; set; } /* количество запусков */
        [ForeignKey("MOL_ID")]
        public MOL MOL { get; set; }
        public bool? USE_RMQ { get; set; }
        /// <summary>
        /// Null until the process starts; a row added at 10:00:00 and started at 10:00:05 gives
        /// 5.0.
        /// </summary>
        public double? LAG_START { get { return PROCESS_START != null ? (PROCESS_START.Value - ADD_DATE).TotalSeconds : null; } }
        /// <summary>
        /// The checks run in order, so error text wins over timing: a row with ERRORS set and no
        /// PROCESS_START is "error", not "running-wait". A row that has ended but has
        /// PROCESS_DURATION null or 0 falls through to "undefined".
        /// </summary>
        public string STATE
        {
            get
            {
                if (!String.IsNullOrEmpty(ERRORS))
                {
                    return "error";
                }
                if (PROCESS_START != null && PROCESS_END == null)
                {
                    return "running";
                }
                if (PROCESS_START == null && PROCESS_END == null)
                {
                    return "running-wait";
                }
                if (PROCESS_DURATION != null && PROCESS_DURATION > 0)
                {
                    return "completed";
                }
                return "undefined";
            }
        }
    }

    public class AppQueueState
    {
        public string GroupName { get; set; }
        public double Progress { get; set; }
        public string Label { get; set; }
        public string ItemLabel { get; set; }
        public double ItemPogress { get; set; }
    }
}
