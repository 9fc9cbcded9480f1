/*
 * Exposes a GET and a POST on Settings under a versioned route, and both require an authorized
 * caller. GET reads the timeout from SettingsService and returns it in whole seconds. POST takes
 * seconds, builds a ServiceDiscoverySettings from them and passes it to SettingsService. Seconds
 * are the unit on the wire in both directions, while the service works with a TimeSpan.
 */
using MibeNex.ResourceDiscovery.Services;
using Alvezo.MibeNex.Sdk.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using static Microsoft.AspNetCore.Http.StatusCodes;
using static System.Threading.Tasks.Task;

namespace MibeNex.ResourceDiscovery.Api;

[ApiController]
[Authorize]
[Route("api/{version:apiVersion}/[controller]")]
public class HealthStatesController : ControllerBase
{
    private readonly ILogger<HealthStatesController> _logger;
    private readonly SettingsService _settingsService;

    public HealthStatesController(SettingsService settingsService, ILogger<HealthStatesController> logger)
    {
        _logger = logger;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Get health state settings.
    /// </summary>
    [HttpGet("Settings")]
    [SwaggerOperation(Summary = "Get health state settings", OperationId = "GetHealthStateSettings")]
    [SwaggerResponse(Status200OK, Type = typeof(HealthStateSettings))]
    [SwaggerResponse(Status500InternalServerError)]
    public async Task<ActionResult<HealthStateSettings>> GetHealthStatesSettingsAsync(CancellationToken cancellationToken = default)
    {
        // A null result from the service is reported as 500, not 404.
        var settings = await _settingsService.GetSettingsAsync();

        if (settings == null) return StatusCode(Status500InternalServerError);

        var healthStateSettings = new HealthStateSettings
        {
            Timeout = (int)settings.Timeout.TotalSeconds
        };

        return Ok(healthStateSettings);
    }

    /// <summary>
    /// Update health state settings.
    /// </summary>
    [HttpPost("Settings")]
    [SwaggerOperation(Summary = "Update health state settings", OperationId = "UpdateHealthStateSettings")]
    [SwaggerResponse(Status200OK)]
    [SwaggerResponse(Status500InternalServerError)]
    public async Task <Microsoft.AspNetCore.Mvc.IActionResult> PostHealthStatesSettingsAsync([FromBody] HealthStateSettings postHealthStatesSettingsRequest, CancellationToken cancellationToken = default)
    {
        try
        {
            // The seconds are widened to long before conversion, so a Timeout of 30 becomes a
            // TimeSpan of 00:00:30.
            var settings = new ServiceDiscoverySettings(TimeSpan.FromSeconds(postHealthStatesSettingsRequest.Timeout));
            await _settingsService.UpdateSettingsAsync(settings);
            return Ok();
        }
        catch (ArgumentNullException)
        {
            return StatusCode(Status500InternalServerError);
        }
        catch (ArgumentOutOfRangeException) 
        {
            return StatusCode(Status500InternalServerError);
        }
    }
}
