/*
 * Adds, lists and deletes sample media channels through units of work from the injected executor.
 * MainAsync awaits the insert of five channels, so the query-and-delete pass runs only after that
 * call returns. A further routine renames every channel or tops the table up to 1000 rows. The
 * static InitializeModule hands the host a service-registration callback.
 */
using SampleModule.Entities;
using MibeNex.Shared.Interfaces;
using Alvezo.Shared.Modules.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace SampleModule;

[Obsolete("Example")]
public class SampleModuleMain : IMainEntry
{
    private readonly ILogger<SampleModuleMain> _logger;
    private readonly IUnitOfWorkExecutor _dbExecutor;

    public SampleModuleMain(ILogger<SampleModuleMain> logger, IUnitOfWorkExecutor dbExecutor)
    {
        _logger = logger;
        _dbExecutor = dbExecutor;
    }

    public async Task MainAsync(CancellationToken token)
    {
        await AddChannelsSampleAsync();
        ComplexQueryAndDelete();
    }

    private void FastSQLiteCompatibleUpdateOrGenerate1000Channels()
    {
        _dbExecutor.Execute((work) =>
        {
            _logger.LogInformation("Updating or generating 1000 users");
            var channels = work.Query<MediaChannelEntity>();
            var repo = work.GetRepository<MediaChannelEntity, int>();
            var count = channels.Count();
            // When exactly 1000 rows exist, it only renames them. Above 1000, neither branch runs,
            // but the unit is still completed and the rows are logged.
            if (count == 1000)
            {
                // ExecuteUpdate sends one UPDATE straight to the database and bypasses change
                // tracking. For example, Id 7 becomes "Updated Channel 7" without waiting for
                // Complete.
                channels.ExecuteUpdate(setters => setters.SetProperty(c => c.Name, c => "Updated Channel " + c.Id));
            }
            else if (count < 1000)
            {
                channels.ExecuteUpdate(setters => setters.SetProperty(c => c.Name, c => "Updated Channel " + c.Id));
                // Fills the gap: with 990 rows, Range(990, 10) yields 990 to 999, so ten channels
                // named "channel: 990" to "channel: 999" are added.
                var addChannels = Enumerable.Range(count, 1000 - count).Select(i => new MediaChannelEntity
                {
                    Name = $"channel: {i}",
                }).ToList();
                repo.AddRange(addChannels);
            }






            work.Complete();
            // channels is still a query, so ToList reads the table again after Complete and lists
            // the renamed and added rows.
            foreach (var channel in channels.ToList())
            {
                _logger.LogInformation($"Channel {channel.Id}: {channel.Name}");
            }
            _logger.LogInformation($"Updated or generated 1000 users");
        });
    }

    private void ComplexQueryAndDelete()
    {
        _dbExecutor.Execute((work) =>
        {
            var query = work.Query<MediaChannelEntity>();
            var channels = query.Where(c => c.Id > 10).ToList();
            var secondQueryResult = query.Where(c => c.Name.StartsWith("Ch")).ToList();
            var repo = work.GetRepository<MediaChannelEntity, int>();
            // Union drops items found by both filters using MediaChannelEntity's default reference
            // equality, since the class overrides no Equals. Each remaining channel is then
            // deleted by its Id.
            var channelsToDelete = channels.Union(secondQueryResult).Distinct();
            foreach (var channel in channelsToDelete)
            {
                repo.Delete(channel.Id);
            }


        });
    }



    private async Task AddChannelsSampleAsync()
    {
        await _dbExecutor.ExecuteAsync(async (work) =>
        {
            // Completes at once; it only gives the async lambda an await.
            await Task.Delay(0);
            var repo = work.GetRepository<MediaChannelEntity, int>();
            repo.Add(new MediaChannelEntity
            {
                Name = "Channel 1",
                Description = "Channel 1 Description"
            });
            repo.Add(new MediaChannelEntity
            {
                Name = "Channel 2",
                Description = "Channel 2 Description"
            });
            repo.Add(new MediaChannelEntity
            {
                Name = "Channel 3",
                Description = "Channel 3 Description"
            });
            repo.Add(new MediaChannelEntity
            {
                Name = "Channel 4",
                Description = "Channel 4 Description"
            });
            repo.Add(new MediaChannelEntity
            {
                Name = "Channel 5",
                Description = "Channel 5 Description"
            });
            repo.GetAll().ToList().ForEach(c => Console.WriteLine("Channel: " + c.Name + " - " + c.Description));
        });
    }
    /// <summary>
    /// The callback given to RegisterServices adds this module's local Web API controllers to the
    /// host's services.
    /// </summary>
    public static void InitializeModule(IModuleInitialization init)
    {
        init.RegisterServices((s) =>
        {
            s.AddLocalWebApiControllers<SampleModuleMain>();
        });
    }
}
