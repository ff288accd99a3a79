/*
 * Wraps a Docker.DotNet client: it lists and filters images and containers by Docker Compose
 * labels, loads image archives from disk, pulls cloud images by running command batches read from
 * configuration, and manages containers. Progress goes out through OnWebProgress, but only for
 * calls given an HttpResponse; calls without one run silently. ImageCreateAsync chains the other
 * methods: for a local archive it deletes the old container and image, loads the file, creates a
 * container with port bindings and optionally starts it.
 */
using Renvarel.Core;
using Renvarel.Docker;
using Renvarel.Updater.Patch;
using Docker.DotNet;
using Docker.DotNet.Models;
using Microsoft.AspNetCore.Http;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Renvarel.Docker
{
    public class DockerService
    {
        /// <summary>
        /// Built once in the constructor from the daemon URL and the requested API version, then
        /// shared by every call.
        /// </summary>
        public readonly DockerClient Client;
        private readonly IConfiguration configuration;

        /// <summary>
        /// Raised only by WebProgress, and only when the event args carry a non-null response.
        /// </summary>
        public event EventHandler<WebMessageEventArgs>? OnWebProgress;

        public DockerService(IConfiguration configuration, string url, System.Version version)
        {
            this.configuration = configuration;

            Client = new DockerClientConfiguration(new Uri(url)).CreateClient(version);
        }

        public async Task<object> GetVersion()
        {
            try
            {
                return await Client.System.GetVersionAsync();
            }
            catch (Exception ex)
            {
                // Any failure, such as no daemon at the URL, yields an object with an Error field
                // instead of an exception.
                return new { Error = "Docker is not installed or bad url connection." };
            }
        }

        private void WebProgress(HttpResponse? response, string message)
        {
            WebProgress(new WebMessageEventArgs(response, new WebMessageEvent(message)));
        }

        private void WebProgress(WebMessageEventArgs args)
        {
            // Events without a response are dropped, so calls made with a null response produce no
            // progress messages.
            if (args.Response != null)
            {
                OnWebProgress?.Invoke(this, args);
            }
        }

        private void ConsoleCommands(HttpResponse? response, string step, List<ConsoleBatchCommand>? commands)
        {
            ConsoleBatchExecutor executor = new ConsoleBatchExecutor();
            // Each output line goes to the console and is also sent as an info message tagged with
            // the step name.
            executor.ConsoleOutput += (o, e) =>
            {
                Console.WriteLine(e.Message);
                WebProgress(new WebMessageEventArgs(response, new WebMessageInfo(step, e.Message)));
            };
            executor.Run(response, step, commands);
        }

        public void InstallSystem(HttpResponse? response = null)
        {
            // Commands come from the DockerServer:Install configuration section; UninstallSystem
            // reads DockerServer:Uninstall the same way.
            var commands = configuration.GetSection($"DockerServer:Install").Get<List<ConsoleBatchCommand>>();
            ConsoleCommands(response, $"install system", commands);
        }

        public void UninstallSystem(HttpResponse? response = null)
        {
            var commands = configuration.GetSection($"DockerServer:Uninstall").Get<List<ConsoleBatchCommand>>();
            ConsoleCommands(response, $"uninstall system", commands);
        }

        public async Task<IList<ImagesListResponse>> ImagesListAsync()
        {
            return await Client.Images.ListImagesAsync(new ImagesListParameters { All = true });
        }

        public async Task<List<ImageSearchResult>> ImageSearchAsync(string imageName)
        {
            var images = await ImagesListAsync();
            // Matches on the value of the com.docker.compose.service label, not the repository
            // tag: an image labelled with service "web" is found by imageName "web". Images
            // without labels are skipped, and an image can appear once per matching label.
            return images
              .Where(image => image.Labels != null)
              .SelectMany(image => image.Labels
                  .Where(label => label.Key == "com.docker.compose.service")
                  .Select(label => new ImageSearchResult
                  {
                      ImageId = image.ID,
                      ImageTag = label.Value
                  }))
              .Where(result => result.ImageTag == imageName)
              .ToList();
        }

        public async Task<IList<IDictionary<string, string>>> ImageDeleteAsync(string imageName)
        {
            return await Client.Images.DeleteImageAsync(imageName, new ImageDeleteParameters { });
        }

        public async Task<string> ImageSearchAndDeleteAsync(string imageName)
        {
            var result = "";
            var results = await ImageSearchAsync(imageName);
            if (results.Count > 0)
            {
                // Deletes by the name passed in, not by the found image ID; an empty string means
                // nothing matched and nothing was deleted.
                result = System.Text.Json.JsonSerializer.Serialize(await ImageDeleteAsync(imageName));
            }
            return result;
        }

        public async Task ImageLoadFileAsync(string fileName, HttpResponse? response = null)
        {
            // Read-only with FileShare.Read, so other readers can open the archive during the
            // load.
            using var imageStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var progressStream = new FileProgressStream(imageStream, 0.1);
            // The wrapper raises OnProgress as the daemon reads the file; each report carries
            // e.Progress.
            progressStream.OnProgress += (o, e) =>
            {
                WebProgress(new WebMessageEventArgs(response, new WebMessageEvent($"load image file {fileName}", "loading", e.Progress)));
            };

            // Quiet is false so the daemon streams JSON messages; only those carrying an
            // ErrorMessage are forwarded, as error events.
            await Client.Images.LoadImageAsync(
              new ImageLoadParameters
              {
                  Quiet = false
              },
              progressStream,
              new Progress<JSONMessage>(handler =>
              {
                  if (handler.ErrorMessage != null)
                  {
                      WebProgress(new WebMessageEventArgs(response, new WebMessageError($"load image file {fileName}", $"load image file error: {handler.ErrorMessage}")));
                  }
              })
          );
        }

        public async Task<string> ImageLoadFileAsync(string fileName, string imageName)
        {
            // Deletes any image already registered under this service name before loading; the
            // load gets no response, so it reports no progress.
            var result = await ImageSearchAndDeleteAsync(imageName);
            await ImageLoadFileAsync(fileName);

            return result;
        }

        private static string CommandArgValue(string? value)
        {
            // Null or empty input becomes an empty string.
            if (string.IsNullOrEmpty(value))
                return value ?? "";
            // Values are spliced into command arguments, so only letters, digits and . _ / : @ -
            // pass: "library/nginx:1.25" is kept, while "app; rm" throws ArgumentException.
            if (!Regex.IsMatch(value, @"^[A-Za-z0-9._/:@-]+$"))
                throw new ArgumentException("Invalid image or repository name.");
            return value;
        }

        public void ImageLoadCloud(DockerImage image, HttpResponse? response = null)
        {
            // Get binds a new list on each call, so the placeholder substitution below does not
            // carry over to later pulls.
            var stepCommands = configuration.GetSection($"DockerServer:PullImage").Get<List<ConsoleBatchCommand>>();
            foreach (var command in stepCommands)
            {
                // Replaces the @repository and @image placeholders in every command's arguments
                // with the validated values.
                command.CmdArgs = command.CmdArgs.Replace("@repository", CommandArgValue(image.RepositoryName));
                command.CmdArgs = command.CmdArgs.Replace("@image", CommandArgValue(image.ImageName));
            }
            ConsoleCommands(response, $"pull cloud image" + (image.CloudImageName), stepCommands);
        }

        public async Task<string> ImageCreateAsync(DockerImage image, HttpResponse? response = null)
        {
            // Both branches return the image name, not any Docker result.
            var result = image.ImageName;

            // A repository name selects the cloud pull; without one the image is loaded from its
            // local file.
            if (!string.IsNullOrEmpty(image.RepositoryName))
            {
                WebProgress(response, "pull cloud image - " + image.CloudImageName);
                ImageLoadCloud(image, response);
            }
            else
            {
                WebProgress(response, "create image - " + image.ImageName);

                // delete container
                WebProgress(response, "delete container - " + image.ImageName);
                // Removes the old container and image under this name first, since the new
                // container takes the same name as the image.
                await ContainerSearchAndDeleteAsync(image.ImageName);

                // load image from file
                await ImageLoadFileAsync(image.ImageFile.FileName, response);

                // create container
                WebProgress(response, "create container - " + image.ImageName);
                // Container name and image name are both image.ImageName; ports and restart policy
                // come from the image file settings.
                var containerInfo = await ContainerCreateAsync(new ContainerPublish
                {
                    ImageName = image.ImageName,
                    Name = image.ImageName,
                    ContainerPort = image.ImageFile.ContainerPort,
                    HostPort = image.ImageFile.HostPort,
                    RestartPolicy = image.ImageFile.RestartPolicy
                });

                // start container
                if (image.ImageFile.AutoStart)
                {
                    // Starting is optional; a created container stays stopped unless AutoStart is
                    // set.
                    WebProgress(response, "start container - " + image.ImageName);
                    await ContainerStartAsync(containerInfo.ID);
                }
            }

            return result;
        }

        public async Task<IList<ContainerListResponse>> ContainersListAsync()
        {
            // All = true includes stopped containers as well as running ones.
            return await Client.Containers.ListContainersAsync(new ContainersListParameters { All = true });
        }

        public async Task<List<ContainersSearchResult>> ContainersSearchAsync(string imageName)
        {
            var containers = await Client.Containers.ListContainersAsync(new ContainersListParameters { All = true });
            // Only containers with a com.docker.compose.project label are considered, that label
            // value becomes ContainerName, and a container matches when its Image string equals
            // imageName exactly.
            return containers
              .Where(container => container.Labels != null)
              .SelectMany(container => container.Labels
                  .Where(label => label.Key == "com.docker.compose.project")
                  .Select(label => new ContainersSearchResult
                  {
                      ContainerId = container.ID,
                      ContainerName = label.Value,
                      ImageId = container.ImageID,
                      ImageName = container.Image
                  }))
              .Where(result => result.ImageName == imageName)
              .ToList();
        }

        public async Task ContainerDeleteAsync(string containerId)
        {
            // Stops first, because removing a running container without force is rejected by
            // Docker.
            await ContainerStopAsync(containerId);
            await Client.Containers.RemoveContainerAsync(containerId, new ContainerRemoveParameters { });
        }

        public async Task<string> ContainerSearchAndDeleteAsync(string imageName)
        {
            // Acts only when an image with this compose service name exists; then it removes the
            // first matching container, if any, and deletes the image. The result is always an
            // empty string.
            var results = await ImageSearchAsync(imageName);
            if (results.Count > 0)
            {
                var containers = await ContainersSearchAsync(imageName);
                if (containers.Count > 0)
                {
                    await ContainerDeleteAsync(containers[0].ContainerId);
                }

                await ImageDeleteAsync(imageName);
            }
            return "";
        }

        public async Task<CreateContainerResponse> ContainerCreateAsync(ContainerPublish containerPublish)
        {
            // Only the exact string "always" gives RestartPolicyKind.Always; any other value,
            // including null, gives No.
            var restartPolicy = containerPublish.RestartPolicy == "always" ? RestartPolicyKind.Always : RestartPolicyKind.No;
            return await Client.Containers.CreateContainerAsync(new CreateContainerParameters
            {
                // renvarel docker image params
                Image = containerPublish.ImageName,
                Name = containerPublish.Name,
                ExposedPorts = new Dictionary<string, EmptyStruct> { { containerPublish.ContainerPort, new EmptyStruct { } } },
                HostConfig = new HostConfig
                {
                    PortBindings = new Dictionary<string, IList<PortBinding>>
                    {
                        {
                            containerPublish.ContainerPort, new List<PortBinding>
                            {
                                new PortBinding
                                {
                                    // The same ContainerPort key is exposed and bound, so
                                    // ContainerPort "80/tcp" with HostPort "8080" publishes
                                    // container port 80 on host port 8080.
                                    HostPort = containerPublish.HostPort
                                }
                            }
                        }
                    },
                    RestartPolicy = new RestartPolicy
                    {
                        Name = restartPolicy
                    }
                }
            });
        }

        public async Task<bool> ContainerStartAsync(string containerId)
        {
            return await Client.Containers.StartContainerAsync(containerId, new ContainerStartParameters { });
        }

        public async Task<bool> ContainerStopAsync(string containerId)
        {
            // Sends the stop with default parameters and returns the client's boolean result.
            return await Client.Containers.StopContainerAsync(
                containerId,
                new ContainerStopParameters { }
            );
        }
    }

    #region DockerInfo
    /// <summary>
    /// One compose-labelled image match: its ID and the service label value.
    /// </summary>
    public class ImageSearchResult
    {
        public string ImageId { get; set; }
        public string ImageTag { get; set; }
    }

    /// <summary>
    /// Inputs for ContainerCreateAsync; RestartPolicy is compared with "always" and ContainerPort
    /// is used as the Docker port key.
    /// </summary>
    public class ContainerPublish
    {
        public string ImageName { get; set; }
        public string Name { get; set; }
        public string ContainerPort { get; set; }
        public string HostPort { get; set; }
        public string RestartPolicy { get; set; }
    }

    /// <summary>
    /// One compose-labelled container match, pairing it with its image ID and image name.
    /// </summary>
    public class ContainersSearchResult
    {
        public string ContainerId { get; set; }
        public string ContainerName { get; set; }
        public string ImageId { get; set; }
        public string ImageName { get; set; }

    }

    /// <summary>
    /// Settings for loading an image archive and running it; FileName, ContainerPort, HostPort,
    /// RestartPolicy and AutoStart match the names ImageCreateAsync reads from image.ImageFile.
    /// </summary>
    public class DockerFileImage
    {
        public string FileName { get; set; }
        public string ContainerPort { get; set; }
        public string HostPort { get; set; }
        public string RestartPolicy { get; set; }
        public bool AutoStart { get; set; }
        public double? ImageSizeMb { get; set; }
    }
    #endregion
}
