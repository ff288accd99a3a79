/*
 * Exposes patch operations over HTTP: listing patches as JSON, installing or uninstalling the
 * system, publishing patches and archiving them. Install, uninstall and publish stream progress as
 * server-sent events. Each controller builds its own PatchService. The service's progress events
 * land in the constructor's handler and are written to the response carried by the event. After
 * the service call returns, the action ends the stream with an END event. Dispose releases the
 * service so that its docker subscription is removed.
 */
using Renvarel.Context;
using Renvarel.Core;
using Renvarel.Docker;
using Renvarel.Updater.Patch;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Net.Http.Headers;
using NLog;

namespace Renvarel.Updater.Patch;

public class PatchController : AppApiController, IDisposable
{
    private readonly PatchService patchService;

    private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public PatchController(IConfiguration configuration, DockerService dockerService)
    {
        this.patchService = new PatchService(configuration, dockerService);
        // The handler writes to e.Response, the response carried inside the event, rather than to
        // this controller's own Response.
        this.patchService.OnWebProgress += (o, e) =>
        {
            WebProgress(e.Response, e.Event);
        };
    }


    [HttpGet("test")]
    public async Task<IActionResult> Test()
    {
        return Ok(await Task.FromResult("PatchController started ok"));
    }


    [HttpGet()]
    public async Task<IActionResult> PatchesList()
    {
        try
        {
            // Any failure while scanning the patch folders is logged and returned as 400 Bad
            // Request.
            return Ok(await this.patchService.PatchesList());
        }
        catch (Exception ex)
        {
            logger.Error(ex);
            return BadRequest(ex.UserMessage());
        }
    }


    [HttpPost("install")]
    public async Task<IActionResult> InstallSystem()
    {
        var response = Response;
        // Headers go on before anything is written, because they can't change once the response
        // has started; together the three values mark the body as a server-sent event stream.
        response.Headers.Append(HeaderNames.ContentType, "text/event-stream");
        response.Headers.Append(HeaderNames.CacheControl, "no-cache");
        response.Headers.Append(HeaderNames.Connection, "keep-alive");
        
        await this.patchService.InstallSystem(response);
        // END tells the client that the stream is complete; it is sent once the service call has
        // returned.
        await EventEmit(response, "END");

        return new EmptyResult();        
    }


    [HttpPost("uninstall")]
    public async Task<IActionResult> UninstallSystem()
    {
        var response = Response;
        response.Headers.Append(HeaderNames.ContentType, "text/event-stream");
        response.Headers.Append(HeaderNames.CacheControl, "no-cache");
        response.Headers.Append(HeaderNames.Connection, "keep-alive");
        
        await this.patchService.UninstallSystem(response);
        await EventEmit(response, "END");

        return new EmptyResult();        
    }
    

    [HttpPost("publish")]
    public async Task<IActionResult> PatchPublish(PatchInfo[] patches)
    {                
        var response = Response;
        response.Headers.Append(HeaderNames.ContentType, "text/event-stream");
        response.Headers.Append(HeaderNames.CacheControl, "no-cache");
        response.Headers.Append(HeaderNames.Connection, "keep-alive");
        
        // Patches are published one after another. PublishPatch reports its own failures into the
        // stream, so one bad patch does not stop the rest.
        foreach (var patch in patches)
        {
            await this.patchService.PublishPatch(patch, response);
        }
        
        await EventEmit(response, "END");
        
        return new EmptyResult();
    }


    [HttpPost("archive")]
    public async Task<IActionResult> PatchArchive(PatchInfo[] patches)
    {                
        // Archiving answers with plain JSON true, not an event stream. An exception from
        // ArchivePatch stops the loop, and patches earlier in the array stay moved.
        foreach (var patch in patches)
        {
            await this.patchService.ArchivePatch(patch);
        }
        
        return Ok(true);
    }


    /// <summary>
    /// Removes the service's subscription to the shared docker service.
    /// </summary>
    public void Dispose()
    {
        patchService.Dispose();
    }

    /// <summary>
    /// Blocks until the event is written, because the code raising a void event handler cannot
    /// await it.
    /// </summary>
    private static void WebProgress(HttpResponse response, WebMessageEvent message)
    {
        EventEmit(response, message).Wait();
    }

    private static async Task EventEmit(HttpResponse response, string message)
    {
        await new WebMessageEvent(message).EventEmit(response);
    }
    private static async Task EventEmit(HttpResponse response, WebMessageEvent message, CancellationToken cancellation = default)
    {
        await message.EventEmit(response, cancellation);
    }
}
