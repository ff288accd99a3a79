/*
 * One SQL script: its index within its folder, paths and text.
 */
namespace Renvarel.Updater.Patch;

public class PatchSqlItem
{
    public int Index { get; set; }
    public string FileNameFull { get; set; }
    public string FileName { get; set; }
    public string Script { get; set; }
}
