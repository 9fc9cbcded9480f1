/*
 * Serves an authenticated GET endpoint that reports the backend and front-end version strings,
 * copied from compile-time constants into a VersionDto. Any exception is logged and turned into a
 * 500 response.
 */
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.Hub;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;

namespace MibeNexService.Controllers
{
    /// <summary>
    /// Callers must be authenticated. The route takes the API version through the apiVersion
    /// constraint, and the [controller] token becomes AlvezoHubInfo.
    /// </summary>
    [ApiController]
    [Authorize]
    [Route("api/{version:apiVersion}/[controller]")]
    public class AlvezoHubInfoController : ControllerBase
    {
        private readonly ILogger<AlvezoHubInfoController> _logger;

        public AlvezoHubInfoController(ILogger<AlvezoHubInfoController> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Retrieves the current application's version information.
        /// </summary>
        /// <remarks>This method returns a <see cref="VersionDto"/> object containing the application's
        /// version details if the operation is successful.</remarks>
        /// <returns>An <see cref="ActionResult{T}"/> containing a <see cref="VersionDto"/> object if the version information is
        /// retrieved successfully. Returns an HTTP 500 status code if an error occurs.</returns>
        [HttpGet("applicationversion")]
        public ActionResult<VersionDto> GetApplicationVersion()
        {
            try
            {


                // Each field is a constant from VersionInfo, so the response changes only when the
                // service is rebuilt.
                var response = new VersionDto
                {
               HubFrontendVersion = VersionInfo.HubUiVersion,
               UserManagementFrontendVersion = VersionInfo.UserManagementUiVersion,
               ResourceManagementFrontendVersion = VersionInfo.ResourceManagementUiVersion,
               BackendVersion = VersionInfo.Version
                };

                return Ok(response);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving application version");
                // Only a fixed error message goes to the client, and the exception details stay in
                // the log.
                return StatusCode(500, new { error = "Failed to retrieve application version" });
            }

        }

    }
}
