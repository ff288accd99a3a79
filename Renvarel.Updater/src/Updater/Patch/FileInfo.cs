/*
 * Pairs a file's name and full path with an optional ordinal index.
 */
namespace Renvarel.Updater.Patch;

public class FileInfo
{
    public int? Index { get; set; }
    public string? FileName { get; set; }
    public string? FileNameFull { get; set; }        
}
