using System;

namespace Renvarel.Reglaments
{
    /// <summary>
    /// Task fields that reglament rules are checked against; all are optional.
    /// </summary>
    public class ReglamentTask
    {
        /// <summary>
        /// PK of the task or Typed Task
        /// </summary>
        public int? TASK_ID { get; set; }
        /// <summary>
        /// Type of task or Typed Task
        /// </summary>
        public int? TYPE_ID { get; set; }
        /// <summary>
        /// Subject of task or Typed Task
        /// </summary>
        public int? THEME_ID { get; set; }
        /// <summary>
        /// Last status of task or Typed Task
        /// </summary>
        public int? STATUS_ID { get; set; }
        /// <summary>
        /// Key of the project task that this task belongs to.
        /// </summary>
        public int? PROJECT_TASK_ID { get; set; }
        /// <summary>
        /// Date from task or Typed Task
        /// </summary>
        public DateTime? D_DOC { get; set; }
        /// <summary>
        /// Deadline of task or Typed Task
        /// </summary>
        public DateTime? D_DEADLINE { get; set; }
        /// <summary>
        /// Subject to task or Typed Task
        /// </summary>
        public string TITLE { get; set; }
        /// <summary>
        /// Description of task or Typed Task
        /// </summary>
        public string DESCRIPTION { get; set; }
        /// <summary>
        /// Creating user of task or Typed Task
        /// </summary>
        public int? AUTHOR_ID { get; set; }
        /// <summary>
        /// Employee of task or Typed Task
        /// </summary>
        public int? ANALYZER_ID { get; set; }
        /// <summary>
        /// Owner of task or Typed Task
        /// </summary>
        public int? OWNER_ID { get; set; }
        /// <summary>
        /// Thesaurus key paired with TITLE, as described for TaskAction.RefKey.
        /// </summary>
        public string REFKEY { get; set; }
    }
}
