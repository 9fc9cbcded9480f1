using Microsoft.Extensions.Logging;
using MibeNex.ConfigStore.Entities;
using MibeNex.ConfigStore.Interfaces;
using MibeNex.ConfigStore.Models;
using Alvezo.MibeNex.Sdk.Models;
using System.Text.Json;
using System.Text;
using MibeNex.Shared.Interfaces;

namespace MibeNex.ConfigStore.Services;

public class ConfigStoreService : IConfigStoreService
{
  #region Fields
  private readonly ILogger<ConfigStoreService> _logger = default!;
  private readonly IUnitOfWorkExecutor _dbExecutor = default!;
  #endregion

  #region Constructors
  public ConfigStoreService(ILogger<ConfigStoreService> logger, IUnitOfWorkExecutor dbExecutor)
  {
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _dbExecutor = dbExecutor ?? throw new ArgumentNullException(nameof(dbExecutor));
  }
  #endregion

  #region IConfigStoreService
  /// <summary>
  /// Delete config with the given key
  /// </summary>
  /// <returns></returns>
  public async Task DeleteConfig(ConfigStoreKeyString key)
  {
    string keyStr = key;
    _logger.LogInformation("Delete config with key {0}", keyStr);
    // Get repository for config
    await _dbExecutor.ExecuteAsync(async work =>
    {
      var repo = work.GetRepository<ConfigStoreEntity, string>();

      // Get configstore list item with the given key from database
      var configStoreListItem = work.Query<ConfigStoreEntity>().Where(cfg => cfg.Id == keyStr).FirstOrDefault();
      if (configStoreListItem != null)
      {
        // Delete config from repository
        await repo.DeleteAsync(configStoreListItem.Id);
        // Save changes of current work
        work.Complete();
      }
    });
  }

  /// <summary>
  /// Read all configs for a user or service with the given id
  /// </summary>
  /// <param name="id"></param>
  /// <returns>List of key-value pairs</returns>
  public async Task<List<ConfigStoreModel<byte[]>>> ReadConfigs(Guid id)
  {
    _logger.LogInformation("Read configuration for user or service with id: {0}", id);
    var configStoreModels = new List<ConfigStoreModel<byte[]>>();

    await _dbExecutor.ExecuteAsync(work =>
    {
      var repo = work.GetRepository<ConfigStoreEntity, string>();
      var configStoreList = work.Query<ConfigStoreEntity>().Where(cfg => cfg.Id.StartsWith($"[{id}]")).ToList();

      foreach (var configStoreListItem in configStoreList)
      {
        // Create ConfigStore model and add it to list
        ConfigStoreModel<byte[]> configStoreModel = new()
        {
          Key = configStoreListItem.Id,
          ConfigName = ((ConfigStoreKeyString)configStoreListItem.Id).GetConfigName(),
          Value = configStoreListItem.Value,
          Counter = configStoreListItem.VersionCounter
        };
        configStoreModels.Add(configStoreModel);
      }
      return Task.CompletedTask;
    });

    if (configStoreModels.Count == 0)
      throw new InvalidOperationException($"No config found for service or user with id: {id}");

    return configStoreModels;
  }

  /// <summary>
  /// Read the value with the given key as binary from config store
  /// </summary>
  /// <param name="key"></param>
  /// <returns>Value as binary</returns>
  /// <exception cref="ArgumentNullException"></exception>
  public async Task<ConfigStoreModel<byte[]>> ReadKeyValuePairBinary(ConfigStoreKeyString key)
  {
    _logger.LogInformation("Read config from config store for key: {0}", key.ToString());
    // Prepare config model
    ConfigStoreModel<byte[]> configStoreModel = new();

    await _dbExecutor.ExecuteAsync(work =>
    {
      var repo = work.GetRepository<ConfigStoreEntity, string>();
      ConfigStoreEntity? configStoreListItem = work.Query<ConfigStoreEntity>().Where(cfg => cfg.Id == key.ToString()).FirstOrDefault();

      if (configStoreListItem == null)
        throw new ArgumentNullException();

      configStoreModel.Key = configStoreListItem.Id;
      configStoreModel.ConfigName = ((ConfigStoreKeyString)configStoreListItem.Id).GetConfigName();
      configStoreModel.Value = configStoreListItem.Value;
      configStoreModel.Counter = configStoreListItem.VersionCounter;

      return Task.CompletedTask;
    });

    if (configStoreModel.Key == string.Empty)
      throw new InvalidOperationException("No config for key '" + key.ToString() + " found'");

    return configStoreModel;
  }

  /// <summary>
  /// Convert value bytes to JSON element
  /// </summary>
  /// <param name="value"></param>
  /// <returns>JSON element</returns>
  /// <exception cref="JsonException"></exception>
  private JsonElement ConvertAndValidateToJson(byte[] value)
  {
    var jsonObject = Encoding.UTF8.GetString(value);
    jsonObject = jsonObject.Trim();

    // Check if value is JSON object or array - otherwise it is not supported by System.Text.Json and would throw an exception
    if (!(jsonObject.StartsWith("{") && jsonObject.EndsWith("}")) && !(jsonObject.StartsWith("[") && jsonObject.EndsWith("]")))
      throw new JsonException("Failed to convert to JSON - No object or array detected");

    using var jsonDocument = JsonDocument.Parse(jsonObject);
    return jsonDocument.RootElement.Clone();
  }

  /// <summary>
  /// Read the value with the given key as JSON from config store
  /// </summary>
  /// <param name="key"></param>
  /// <returns>Value as JSON</returns>
  public async Task<ConfigStoreModel<JsonElement>> ReadKeyValuePairJson(ConfigStoreKeyString key)
  {
    var configEntry = await ReadKeyValuePairBinary(key);

    return new ConfigStoreModel<JsonElement>()
    {
      Key = configEntry.Key,
      ConfigName = key.GetConfigName(),
      Value = ConvertAndValidateToJson(configEntry.Value),
      Counter = configEntry.Counter
    };
  }

  /// <summary>
  /// Update JSON as binary value for the configstore with the given id
  /// </summary>
  /// <param name="key"></param>
  /// <param name="binaryValue"></param>
  /// <returns></returns>
  public async Task UpdateConfigAsBinary(ConfigStoreKeyString key, byte[] binaryValue)
  {
    _logger.LogInformation("Update config with key {0}", key);
    await _dbExecutor.ExecuteAsync(async work =>
    {
      var repo = work.GetRepository<ConfigStoreEntity, string>();
      var configStoreListItem = work.Query<ConfigStoreEntity>().Where(cfg => cfg.Id == key).FirstOrDefault();

      if (configStoreListItem != null)
      {
        configStoreListItem.Value = binaryValue;
        configStoreListItem.VersionCounter += 1;

        repo.Update(configStoreListItem);
        await work.CompleteAsync();
      }
    });
  }

  /// <summary>
  /// Convert a JSON element to Binary and update config in config store
  /// </summary>
  /// <param name="key"></param>
  /// <param name="jsonValue"></param>
  /// <returns></returns>
  public async Task UpdateConfigAsJson(ConfigStoreKeyString key, JsonElement jsonValue)
  {
    var jsonAsStr = jsonValue.GetRawText();
    await UpdateConfigAsBinary(key, Encoding.UTF8.GetBytes(jsonAsStr));
  }

  /// <summary>
  /// Write config as binary to config store
  /// </summary>
  /// <returns></returns>
  public async Task WriteConfigAsBinary(ConfigStoreKeyString key, byte[] binaryValue)
  {
    await _dbExecutor.ExecuteAsync(async work =>
    {
      _logger.LogInformation("Write config with key {0}", key);

      // Get repository for config
      var repo = work.GetRepository<ConfigStoreEntity, string>();

      // Create new config item
      ConfigStoreEntity configStoreEntity = new()
      {
        Id = key,
        Value = binaryValue
      };

      // Add new entity to repository
      await repo.AddAsync(configStoreEntity);

      // Save changes of current work
      work.Complete();
    });
  }

  /// <summary>
  /// Convert a JSON element to Binary and write config to config store
  /// </summary>
  /// <param name="key"></param>
  /// <param name="jsonValue"></param>
  /// <returns></returns>
  public async Task WriteConfigAsJson(ConfigStoreKeyString key, JsonElement jsonValue)
  {
    var jsonAsStr = jsonValue.GetRawText();
    await WriteConfigAsBinary(key, Encoding.UTF8.GetBytes(jsonAsStr));
  }
#endregion
}
