/*
 * Groups SQL scripts gathered from one patch folder under a group name.
 */
namespace Renvarel.Updater.Patch;

public class PatchSql
{
    public string SqlGroup { get; set; }
    public List<PatchSqlItem> Items { get; set; }
}
