/*
 * Holds the task, the action and a nullable canceled flag.
 */
namespace Renvarel.Reglaments
{
    public class ReglamentActionResult
    {
        public ReglamentTask Task { get; set; }
        public TaskAction Action { get; set; }
        public bool? Canceled { get; set; }
    }
}
