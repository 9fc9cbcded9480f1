/*
 * Loads the discovery timeout from the single settings row in the database, caches it in memory,
 * and writes updates to both the database and the cache. GetSettingsAsync goes to the database
 * only while the cache is empty. UpdateSettingsAsync saves the value and replaces the cache inside
 * the same unit of work, once Complete has been called. The semaphore guards every read and write
 * of the cached reference. The parameterless constructor leaves the logger and executor unset.
 */
using MibeNex.Shared.Interfaces;
using MibeNex.ResourceDiscovery.Entities;
using Microsoft.EntityFrameworkCore;

namespace MibeNex.ResourceDiscovery.Services
{
    public class SettingsService: IDisposable
    {
        private readonly SemaphoreSlim _cachedSettingsSemaphore = new SemaphoreSlim(1, 1);
        private ILogger<SettingsService> _logger;
        private IUnitOfWorkExecutor _dbExecutor;
        private ServiceDiscoverySettings? _cachedSettings;

        public SettingsService()
        { }

        public SettingsService(ILogger<SettingsService> logger, IUnitOfWorkExecutor dbExecutor)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dbExecutor = dbExecutor ?? throw new ArgumentNullException(nameof(dbExecutor));
        }

        public async Task<ServiceDiscoverySettings> GetSettingsAsync()
        {
            // The emptiness check runs outside the semaphore, so concurrent first calls may each
            // query the database and each store what it read.
            if (_cachedSettings is null)
            {
                ServiceDiscoverySettings settings = new ServiceDiscoverySettings(TimeSpan.FromSeconds(60));
                await _dbExecutor.ExecuteAsync(async work =>
                {
                    _logger.LogDebug("ServiceDiscoverySettingsService: Get Settings");
                    // SingleOrDefaultAsync expects at most one row and throws if there are more.
                    // When there is no row, the fallback tick value is used.
                    var settingsEntity = await work.Query<ServiceDiscoverySettingsEntity>().SingleOrDefaultAsync();
                    // The stored ticks are converted back into a TimeSpan. For example, 600000000
                    // ticks becomes 60 seconds; without a stored row the timeout is 30 seconds.
                    settings = new ServiceDiscoverySettings(TimeSpan.FromTicks(settingsEntity?.TimeoutTicks ?? TimeSpan.FromSeconds(30).Ticks));
                });
                await _cachedSettingsSemaphore.WaitAsync();
                _cachedSettings = settings;
                _cachedSettingsSemaphore.Release();
            }

            await _cachedSettingsSemaphore.WaitAsync();
            var result = _cachedSettings!;
            _cachedSettingsSemaphore.Release();
            return result;
        }

        public async Task UpdateSettingsAsync(ServiceDiscoverySettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            // Only zero and MinValue are rejected here. Other negative timeouts pass these checks.
            ArgumentOutOfRangeException.ThrowIfEqual(settings.Timeout, TimeSpan.Zero);
            ArgumentOutOfRangeException.ThrowIfEqual(settings.Timeout, TimeSpan.MinValue);

            await _dbExecutor.ExecuteAsync(async work =>
            {
                var entity = await work.Query<ServiceDiscoverySettingsEntity>().SingleOrDefaultAsync();
                var repo = work.GetRepository<ServiceDiscoverySettingsEntity, int>();
                // Works as an upsert: the first save creates the row, and later saves update that
                // same row.
                if (entity is null)
                {
                    repo.Add(new ServiceDiscoverySettingsEntity() { TimeoutTicks = settings.Timeout.Ticks });
                }
                else
                {
                    entity.TimeoutTicks = settings.Timeout.Ticks;
                    repo.Update(entity);
                }

                work.Complete();
                // The cache is replaced only after work.Complete() has been called. If anything
                // earlier throws, the cached value stays as it was.
                await _cachedSettingsSemaphore.WaitAsync();
                _cachedSettings = settings;
                _cachedSettingsSemaphore.Release();
            });
        }

        public void Dispose()
        {
            _cachedSettingsSemaphore.Dispose();
        }
    }
}
