/*
 * Describes one patch folder: its version name, readme, docker images and error flag.
 */
namespace Renvarel.Updater.Patch;

public class PatchInfo
{
    public string? Version { get; set; }
    public bool IsError { get; set; }
    public string? Readme { get; set; }
    public List<DockerImage>? DockerImages { get; set; }
}
