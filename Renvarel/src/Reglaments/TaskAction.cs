using System;

namespace Renvarel.Reglaments
{
    /// <summary>
    /// Input for one action on a task; only the fields relevant to that action are filled.
    /// </summary>
    public class TaskAction
    {
        /// <summary>
        /// action id
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        // ключ объекта в тезаурусе {TITLE, REFKEY} OR {DEVICE_ID, null}
        public string RefKey { get; set; }
        public int? TypeId { get; set; }
        public int? ProjectId { get; set; } //ТЕЗАУРУС(1000076) - Статус
        public int? ProjectTaskId { get; set; }
        public int? ThemeId { get; set; } //ТЕЗАУРУС(1) - Тема
        /// <summary>
        /// Untyped values are passed through to JSON as received.
        /// </summary>
        public object Theme { get; set; }
        public int? AuthorId { get; set; }
        public int? AnalyzerId { get; set; }
        public object Analyzer { get; set; }
        public object[] Mols { get; set; }
        public object[] Hrefs { get; set; }
        /// <summary>
        /// comment property name
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// comment property value
        /// </summary>
        public string Comment { get; set; }
        /// <summary>
        /// comment body
        /// </summary>
        public string Body { get; set; }
        /// <summary>
        /// comment deadline
        /// </summary>
        public DateTime? Deadline { get; set; }
        /// <summary>
        /// Длительность выполнения задачи
        /// </summary>
        public int? Duration { get; set; }
        public int? QueryId { get; set; } // ProjectTaskAction
        public object QuerySolution { get; set; } // ProjectTaskAction
        public int? QuerySolutionId { get; set; } // ProjectTaskAction
        public int? QuerySolutionGrades { get; set; } // ProjectTaskAction
        /// <summary>
        /// Null means the caller made no choice.
        /// </summary>
        public bool? StayAsMember { get; set; }
        public int? RouteId { get; set; }
        public int? HistId { get; set; }
    }
}
