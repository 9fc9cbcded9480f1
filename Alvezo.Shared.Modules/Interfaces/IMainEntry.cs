/*
 * A module with a main routine: the host creates it through dependency injection once the host
 * has started and runs MainAsync in the background until shutdown.
 */
namespace Alvezo.Shared.Modules.Interfaces;

public interface IMainEntry : IMainBase
{
    Task MainAsync(CancellationToken token);
}
