/*
 * Pairs the data of a task action with its reglament result.
 */
namespace Renvarel.Reglaments
{
    public class ReglamentActionItem
    {
        public TaskAction Data { get; set; }
        public ReglamentActionResult Result { get; set; }
    }
}
