/*
 * Exposes DockerService over HTTP: listing and searching images and containers, loading images
 * from a file or by a cloud pull, and creating, starting, stopping and deleting containers. Each
 * action awaits the service and most serialize its result to a string with System.Text.Json before
 * returning it through Ok. Only the Renvarel image listing catches exceptions.
 */
using Renvarel.Core;
using Renvarel.Docker;
using Docker.DotNet.Models;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Renvarel.Docker
{
    public class DockerController : AppApiController
    {
        /// <summary>
        /// Injected service that holds the Docker client; every endpoint delegates to it.
        /// </summary>
        public readonly DockerService dockerService;

        public DockerController(DockerService dockerService)
        {
            this.dockerService = dockerService;
        }

        [HttpGet("test")]
        public async Task<IActionResult> Test()
        {
            // Answers from a completed task without touching Docker, so it checks only that the
            // controller is reachable.
            return Ok(await Task.FromResult("DockerController started ok"));
        }

        [HttpGet("version")]
        public async Task<IActionResult> DockerVersion()
        {
            // GetVersion catches client errors and returns an object with an Error field, so this
            // endpoint answers 200 either way.
            return Ok(await dockerService.GetVersion());
        }

        [HttpGet("images/renvarel")]
        public async Task<IActionResult> ImagesRenvarelList()
        {
            try
            {
                var images = await dockerService.ImagesListAsync();
                // Keeps images with any label value starting "renvarel-", names each by its first
                // repository tag, and flags names with a slash as cloud images: "registry/app:1"
                // gives IsCloud true, "app:1" false, and an untagged image a null name and false.
                var result = images
                .Where(x => x.Labels != null && x.Labels.Any(y => y.Value.StartsWith("renvarel-")))
                .Select(x => new { ID = x.ID, ImageName = x.RepoTags?.FirstOrDefault() })
                .Select(x => new { x.ID, x.ImageName, IsCloud = x.ImageName != null && x.ImageName.Contains('/') });

                return Ok(System.Text.Json.JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                // Any failure, including an unreachable daemon, becomes a 400 whose text adds a
                // hint to the exception's user message.
                return BadRequest(ex.UserMessage() + " ... or Docker Server is not installed.");
            }
        }

        [HttpGet("images/list")]
        public async Task<IActionResult> ImagesList()
        {
            var images = await dockerService.ImagesListAsync();
            return Ok(System.Text.Json.JsonSerializer.Serialize(images));
        }

        [HttpGet("images/search")]
        public async Task<IActionResult> ImagesSearch(string imageName)
        {
            var results = await dockerService.ImageSearchAsync(imageName);
            return Ok(System.Text.Json.JsonSerializer.Serialize(results));
        }

        [HttpPost("images/load/file")]
        public async Task<IActionResult> ImageLoadFile(string fileName, string imageName)
        {
            // Returns the deletion report JSON for an image found under the same compose service
            // name, or an empty string if none was found.
            return Ok(await dockerService.ImageLoadFileAsync(fileName, imageName));
        }

        [HttpPost("images/load/cloud")]
        public async Task<IActionResult> ImageLoadCloud(Updater.Patch.DockerImage image)
        {
            // The pull runs its console commands to completion before the empty reply is sent.
            dockerService.ImageLoadCloud(image);
            return Ok(await Task.FromResult(""));
        }

        [HttpPost("images/create")]
        public async Task<IActionResult> ImageCreate([FromQuery] Updater.Patch.DockerImage imageInfo)
        {
            var json = await dockerService.ImageCreateAsync(imageInfo);
            return Ok(System.Text.Json.JsonSerializer.Serialize(json));
        }

        [HttpGet("containers/list")]
        public async Task<IActionResult> ContainersList()
        {
            var containers = await dockerService.ContainersListAsync();
            return Ok(System.Text.Json.JsonSerializer.Serialize(containers));
        }

        [HttpGet("containers/search")]
        public async Task<IActionResult> ContainersSearch(string imageName)
        {
            var results = await dockerService.ContainersSearchAsync(imageName);
            return Ok(System.Text.Json.JsonSerializer.Serialize(results));
        }

        [HttpPost("containers/create")]
        public async Task<IActionResult> ContainerCreate([FromQuery] ContainerPublish containerPublish)
        {
            // Only the first container whose image name matches is stopped and removed before the
            // new one is created.
            var exist = await dockerService.ContainersSearchAsync(containerPublish.ImageName);
            if (exist.Count > 0)
            {
                await dockerService.ContainerDeleteAsync(exist[0].ContainerId);
            }

            var json = await dockerService.ContainerCreateAsync(containerPublish);

            return Ok(System.Text.Json.JsonSerializer.Serialize(json));
        }

        [HttpPost("containers/start")]
        public async Task<IActionResult> ContainerStart(string containerId)
        {
            var json = await dockerService.ContainerStartAsync(containerId);
            return Ok(System.Text.Json.JsonSerializer.Serialize(json));
        }

        [HttpPost("containers/stop")]
        public async Task<IActionResult> ContainerStop(string containerId)
        {
            var json = await dockerService.ContainerStopAsync(containerId);
            return Ok(System.Text.Json.JsonSerializer.Serialize(json));
        }

        [HttpDelete("containers/delete")]
        public async Task<IActionResult> ContainerDelete(string containerId)
        {
            // Stops the container, then removes it; the reply has no body.
            await dockerService.ContainerDeleteAsync(containerId);
            return Ok();
        }
    }
}
