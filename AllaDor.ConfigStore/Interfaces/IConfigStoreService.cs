using MibeNex.ConfigStore.Models;

using Alvezo.MibeNex.Sdk.Models;

using System.Text.Json;

namespace MibeNex.ConfigStore.Interfaces
{
    /// <summary>
    /// Interface of the Configuration Store
    /// </summary>
    public interface IConfigStoreService
    {
        /// <summary>
        /// Read all configs for a specific service
        /// </summary>
        /// <param name="id">service id</param>
        /// <returns></returns>
        Task<List<ConfigStoreModel<byte[]>>> ReadConfigs(Guid id);

        /// <summary>
        /// reads the binary blob written to the config store using the keyString as key
        /// </summary>
        /// <param name="key">key that contains the name of the configuration</param>
        /// <returns></returns>
        Task<ConfigStoreModel<byte[]>> ReadKeyValuePairBinary(ConfigStoreKeyString key);

        /// <summary>
        /// Reads the json blob written to the config store using the keyString as key
        /// </summary>
        /// <param name="key">key that contains the name of the configuration</param>
        /// <returns></returns>
        Task<ConfigStoreModel<JsonElement>> ReadKeyValuePairJson(ConfigStoreKeyString key);

        /// <summary>
        /// Write blob to config store for active user / service
        /// </summary>
        /// <param name="key">key that contains the name of the configuration</param>
        /// <param name="jsonValue">value to write</param>
        /// <returns></returns>
        Task WriteConfigAsJson(ConfigStoreKeyString key, JsonElement jsonValue);

        /// <summary>
        /// Write binary configuration to config store
        /// </summary>
        /// <param name="key">key that contains the name of the configuration</param>
        /// <param name="binaryValue">byte array to store</param>
        /// <returns></returns>
        Task WriteConfigAsBinary(ConfigStoreKeyString key, Byte[] binaryValue);

        /// <summary>
        /// Update Json configuration for active user / service combination
        /// </summary>
        /// <param name="key">key that contains the name of the configuration</param>
        /// <param name="jsonValue">new json config value</param>
        /// <returns></returns>
        Task UpdateConfigAsJson(ConfigStoreKeyString key, JsonElement jsonValue);

        /// <summary>
        /// Update binary configuration
        /// </summary>
        /// <param name="key">key that contains the name of the configuration</param>
        /// <param name="binaryValue">new byte array</param>
        /// <returns></returns>
        Task UpdateConfigAsBinary(ConfigStoreKeyString key, Byte[] binaryValue);

        /// <summary>
        /// Delete configuration from configuration store
        /// </summary>
        /// <param name="key">key that contains the name of the configuration</param>
        /// <returns></returns>
        Task DeleteConfig(ConfigStoreKeyString key);
    }
}
