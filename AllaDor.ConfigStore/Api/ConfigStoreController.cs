/*
 * Exposes HTTP endpoints, all behind [Authorize], that turn route and query values into a store
 * key and pass it, with any body value, to the injected IConfigStoreService, which does all the
 * storage work. Every keyed action builds the key the same way: configName alone when serviceName
 * is null or empty, otherwise ConfigStoreKey.GenerateLocal(serviceName, configName). Each action
 * wraps its single service call in try/catch and maps exceptions to status codes:
 * InvalidOperationException becomes 404 with its message on reads, JsonException becomes 400 on
 * the JSON write, and anything else is logged and becomes a bare 500. No state is kept between
 * requests beyond the two injected references.
 */
using MibeNex.ConfigStore.Interfaces;
using MibeNex.ConfigStore.Models;

using Alvezo.MibeNex.Sdk.Models;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Swashbuckle.AspNetCore.Annotations;

using System.Text.Json;

namespace MibeNex.ConfigStore.Api;

/// <summary>
/// API Controller for config store
/// </summary>
/// <param name="configStoreService">ConfigStore service instance</param>
/// <param name="logger">Logging mechanism</param>
[ApiController]
[Authorize]
[Route("api/{version:apiVersion}/[controller]")]
public class ConfigStoreController(IConfigStoreService configStoreService, ILogger<ConfigStoreController> logger) : ControllerBase
{
    /// <summary>
    /// Both dependencies arrive through the primary constructor from dependency injection and are
    /// held read-only, so every action in this instance uses the same service and logger.
    /// </summary>
    private readonly IConfigStoreService _configStoreService = configStoreService;
    private readonly ILogger<ConfigStoreController> _logger = logger;

    /// <summary>
    /// Read all configuration values for this service
    /// </summary>
    /// <returns></returns>
    [HttpGet("Configs")]
    [SwaggerOperation(Summary = "Get all key value pairs for active user",
        OperationId = "GetConfigStore")]
    [SwaggerResponse(200, type: typeof(List<ConfigStoreModel<byte[]>>))]
    [SwaggerResponse(404)]
    [SwaggerResponse(500)]
    public async Task<ActionResult<List<Alvezo.MibeNex.Sdk.Models.ConfigStoreModel<byte[]>>>> ReadConfigurations(CancellationToken cancellationToken = default)
    {
        // Catch order matters: InvalidOperationException must precede the general Exception
        // clause, otherwise the compiler rejects the narrower clause and missing data could not
        // map to 404.
        try
        {
            // The Guid passed to ReadConfigs comes from a key built without any request input, so
            // nothing in the request changes which list is read.
            var configs = await _configStoreService.ReadConfigs(new ConfigStoreKeyString(string.Empty).GetId());
            return Ok(configs);
        }
        catch (InvalidOperationException ex)
        {
            // The exception message is sent back as the 404 body.
            return NotFound(ex.Message);
        }
        catch (Exception ex)
        {
            // Only the message is logged, without the stack trace, and the caller receives a 500
            // with no body or details.
            _logger.LogError("Exception: " + ex.Message);
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Read value for a given configuration. If a valid service name is given, then the
    /// service name + config name will be used as key.
    /// </summary>
    /// <param name="configName">config name</param>
    /// <param name="serviceName">if this value is set, the service name + configName is used as key. Else the configName will be used as key.</param>
    /// <returns></returns>
    [HttpGet("Configs/BinaryValue/{configName}")]
    [SwaggerOperation(Summary = "Get binary value for specified key",
        OperationId = "GetConfigBinary")]
    [SwaggerResponse(200, type: typeof(List<ConfigStoreModel<byte[]>>))]
    [SwaggerResponse(404)]
    [SwaggerResponse(500)]
    public async Task<ActionResult<List<Alvezo.MibeNex.Sdk.Models.ConfigStoreModel<byte[]>>>> ReadConfigurationsByKeyAsBinary([FromRoute] string configName, [FromQuery] string serviceName, CancellationToken cancellationToken = default)
    {
        try
        {
            // A plain string is assigned to ConfigStoreKeyString here, so the conditional relies
            // on an implicit conversion. For example, configName "theme" with no serviceName query
            // gives a key built from "theme" alone. Adding serviceName "billing" sends both parts
            // through GenerateLocal instead.
            ConfigStoreKeyString key = string.IsNullOrEmpty(serviceName) ? configName : ConfigStoreKey.GenerateLocal(serviceName, configName);
            // When this check is true, the ArgumentNullException is not an
            // InvalidOperationException, so it reaches the general catch and the caller gets 500,
            // not 404.
            if (key == null)
            {
                throw new ArgumentNullException("Invalid key");
            }

            // The single model from the service is returned as-is; Ok accepts any object, so it
            // need not match the declared List type.
            Alvezo.MibeNex.Sdk.Models.ConfigStoreModel<byte[]> config = await _configStoreService.ReadKeyValuePairBinary(key);
            return Ok(config);
        }
        catch (InvalidOperationException ex)
        {
            return NotFound(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError("Exception: " + ex.Message);
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Read value for a given configuration. If a valid service name is given, then the
    /// service name + config name will be used as key.
    /// </summary>
    /// <param name="configName">config name</param>
    /// <param name="serviceName">if this value is set, the service name + configName is used as key. Else the configName will be used as key.</param>
    /// <returns></returns>
    [HttpGet("Configs/JsonValue/{configName}")]
    [SwaggerOperation(Summary = "Get value as JSON for specified key",
        OperationId = "GetConfigJson")]
    [SwaggerResponse(200, type: typeof(List<ConfigStoreModel<byte[]>>))]
    [SwaggerResponse(404)]
    [SwaggerResponse(500)]
    public async Task<ActionResult<List<Alvezo.MibeNex.Sdk.Models.ConfigStoreModel<string>>>> ReadConfigurationsByKeyAsJson([FromRoute] string configName, [FromQuery] string serviceName, CancellationToken cancellationToken = default)
    {
        try
        {
            // Same key rule as the binary read, so an entry written under a service-prefixed key
            // is only found when the same serviceName is passed.
            ConfigStoreKeyString key = string.IsNullOrEmpty(serviceName) ? configName : ConfigStoreKey.GenerateLocal(serviceName, configName);
            if (key == null)
            {
                throw new ArgumentNullException("Invalid key");
            }

            // The value comes back as a JsonElement, so it is written into the response as JSON
            // structure rather than as base64 bytes.
            Alvezo.MibeNex.Sdk.Models.ConfigStoreModel<JsonElement> config = await _configStoreService.ReadKeyValuePairJson(key);
            return Ok(config);
        }
        catch (InvalidOperationException ex)
        {
            return NotFound(ex.Message);
        }
        catch (JsonException ex)
        {
            // A JsonException here arises while handling the stored value, not the request, which
            // carried no JSON, so it is reported as a server fault (500).
            _logger.LogError("JsonException: " + ex.Message);
            return StatusCode(500);
        }
        catch (Exception ex)
        {
            _logger.LogError("Exception: " + ex.Message);
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Add new configuration for this service / user
    /// </summary>
    /// <param name="configName">config name</param>
    /// <param name="serviceName">service name which will be added to the key</param>
    /// <param name="json">configuration value in the Body</param>
    /// <returns></returns>
    [HttpPost("Configs/JsonValue/{configName}")]
    [SwaggerOperation(Summary = "Add new configuration for active user / service ",
        OperationId = "PostJsonConfig")]
    [SwaggerResponse(200, type: typeof(string))]
    [SwaggerResponse(400)]
    [SwaggerResponse(409)]
    [SwaggerResponse(500)]
    public async Task<IActionResult> WriteConfigAsJson([FromRoute] string configName, [FromQuery] string serviceName, [FromBody] JsonElement json, CancellationToken cancellationToken = default)
    {
        try
        {
            // No null check follows this key, unlike the read actions; any failure in building it
            // or writing the value surfaces through the catches below.
            ConfigStoreKeyString key = string.IsNullOrEmpty(serviceName) ? configName : ConfigStoreKey.GenerateLocal(serviceName, configName);
            await _configStoreService.WriteConfigAsJson(key, json);
            // The response body is the key's string form, so the caller learns the exact key the
            // entry was stored under, including any service part.
            return Ok(key.ToString());
        }
        catch (JsonException)
        {
            // [ApiController] model validation already rejects malformed request JSON with 400
            // before this action runs, so this catch handles a JsonException from the service call
            // and also answers 400.
            _logger.LogError("Invalid json format");
            return StatusCode(400, "Invalid Json format");
        }
        catch (Exception ex)
        {
            _logger.LogError("Exception: " + ex.Message);
            return StatusCode(500);
        }
    }

    /// <summary>
    /// With the default JSON input formatter, the byte[] body is read from a base64-encoded JSON
    /// string. There is no InvalidOperationException or JsonException branch here, so every service
    /// failure becomes 500.
    /// </summary>
    [HttpPost("Configs/BinaryValue/{configName}")]
    [SwaggerOperation(Summary = "Add new configuration for active user / service ",
        OperationId = "PostBinaryConfig")]
    [SwaggerResponse(200, type: typeof(string))]
    [SwaggerResponse(404)]
    [SwaggerResponse(409)]
    [SwaggerResponse(500)]
    public async Task<IActionResult> WriteConfigAsBinary([FromRoute] string configName, [FromQuery] string serviceName, [FromBody] byte[] binaryValue, CancellationToken cancellationToken = default)
    {
        try
        {
            ConfigStoreKeyString key = string.IsNullOrEmpty(serviceName) ? configName : ConfigStoreKey.GenerateLocal(serviceName, configName);
            await _configStoreService.WriteConfigAsBinary(key, binaryValue);
            return Ok(key.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError("Exception: " + ex.Message);
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Update a binary value for this user / service
    /// </summary>
    /// <param name="configName">name of the config</param>
    /// <param name="serviceName">service name will be added to the key if non empty</param>
    /// <param name="binaryValue">configuration value in the Body</param>
    /// <returns></returns>
    [HttpPut("Configs/update/BinaryValue/{configName}")]
    [SwaggerOperation(Summary = "Update configuration",
        OperationId = "PutBinaryConfig")]
    [SwaggerResponse(200)]
    [SwaggerResponse(404)]
    [SwaggerResponse(500)]
    public async Task<IActionResult> UpdateConfigAsBinary([FromRoute] string configName, [FromQuery] string serviceName, [FromBody] byte[] binaryValue, CancellationToken cancellationToken = default)
    {
        try
        {
            // Same key rule as the writes; success returns an empty 200, and because only the
            // general catch exists, whatever the service throws becomes 500.
            ConfigStoreKeyString key = string.IsNullOrEmpty(serviceName) ? configName : ConfigStoreKey.GenerateLocal(serviceName, configName);
            await _configStoreService.UpdateConfigAsBinary(key, binaryValue);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError("Exception: " + ex.Message);
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Update configuration for this user / service
    /// </summary>
    /// <param name="configName">config name, which will be added to the key</param>
    /// <param name="serviceName">serviceName, which will be added to the key</param>
    /// <param name="jsonValue">new jsonValue in the body</param>
    /// <returns></returns>
    [HttpPut("Configs/JsonValue/{configName}")]
    [SwaggerOperation(Summary = "Update configuration",
        OperationId = "PutJsonConfig")]
    [SwaggerResponse(200)]
    [SwaggerResponse(404)]
    [SwaggerResponse(500)]
    public async Task<IActionResult> UpdateConfigAsJson([FromRoute] string configName, [FromQuery] string serviceName, [FromBody] JsonElement jsonValue, CancellationToken cancellationToken = default)
    {
        try
        {
            // This shares its route template with the JSON read and write and is told apart only
            // by the PUT verb; success returns an empty 200.
            ConfigStoreKeyString key = string.IsNullOrEmpty(serviceName) ? configName : ConfigStoreKey.GenerateLocal(serviceName, configName);
            await _configStoreService.UpdateConfigAsJson(key, jsonValue);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError("Exception: " + ex.Message);
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Delete config (given by keyString) for this service / user
    /// </summary>
    /// <param name="configName">config name, which will be added to the key</param>
    /// <returns></returns>
    [HttpDelete("Config/{configName}")]
    [SwaggerOperation(Summary = "Delete config",
        OperationId = "DeleteConfig")]
    [SwaggerResponse(200)]
    [SwaggerResponse(404)]
    [SwaggerResponse(500)]
    public async Task<IActionResult> DeleteConfig([FromRoute] string configName, [FromQuery] string serviceName, CancellationToken cancellationToken = default)
    {
        try
        {
            // serviceName comes from the query like the other keyed actions, so removing an entry
            // stored under a service-prefixed key needs the same serviceName that was used to
            // write it.
            ConfigStoreKeyString key = string.IsNullOrEmpty(serviceName) ? configName : ConfigStoreKey.GenerateLocal(serviceName, configName);
            await _configStoreService.DeleteConfig(key);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError("Exception: " + ex.Message);
            return StatusCode(500);
        }
    }
}
