/*
 * Holds the readme read from a patch's patch-info.json.
 */
namespace Renvarel.Updater.Patch;

public class PatchInfoFile
{
    public string? Readme { get; set; }
}
