/*
 * One patch image read from JSON; PatchService fills Errors and IsDisabled, and CloudImageName
 * joins repository and image, e.g. "repo/app".
 */
using Renvarel.Docker;

namespace Renvarel.Updater.Patch;

public class DockerImage
{
    public string? ID { get; set; }
    public string? RepositoryName { get; set; }
    public string? ImageName { get; set; }

    /// <summary>
    /// Имя образа с учетом реестра
    /// </summary>
    public string? CloudImageName => $"{RepositoryName}/{ImageName}";

    public DockerFileImage? ImageFile { get; set; }
    public string? Errors { get; set; }

    public bool IsDisabled { get; set; }
}
