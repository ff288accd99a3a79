using Microsoft.AspNetCore.Mvc;

namespace Renvarel.Core;

/// <summary>
/// Base of the Updater's API controllers: routes under api/[controller].
/// </summary>
[ApiController]
[Route("api/[controller]")]
public abstract class AppApiController : ControllerBase
{
}
