/*
 * Runs a caller's action inside a fresh scope and unit of work, committing when it finishes and
 * rolling back, logging and rethrowing when it throws.
 */
using System;
using System.Threading.Tasks;
using MibeNex.Shared.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MibeNexService
{
    public class UnitOfWorkExecutor : IUnitOfWorkExecutor
    {
        private readonly IServiceProvider _provider;
        private readonly ILogger<UnitOfWorkExecutor> _logger;

        public UnitOfWorkExecutor(IServiceProvider provider, ILogger<UnitOfWorkExecutor> logger)
        {
            _provider = provider;
            _logger = logger;
        }

        public async Task ExecuteAsync(Func<IUnitOfWork, Task> unitOfWorkAction)
        {
            // A new scope per call gives each action its own context and transaction, even though
            // the executor lives as a singleton.
            using var scope = _provider.CreateScope();
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

            try
            {
                await unitOfWorkAction(uow);
                // Only the transaction is committed here; the action must call Complete or
                // CompleteAsync itself for its changes to reach the database.
                await uow.CommitTransactionAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UnitOfWorkExecutor.ExecuteAsync");
                await uow.RollbackAsync();
                throw;
            }
            finally
            {
                // Disposes the unit of work, which disposes its context, before the scope itself
                // ends.
                uow.Dispose();
            }
        }

        public void Execute(Action<IUnitOfWork> unitOfWorkAction)
        {
            using var scope = _provider.CreateScope();
            using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

            try
            {
                unitOfWorkAction(uow);
                uow.CommitTransaction();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UnitOfWorkExecutor.Execute");
                uow.Rollback();
                throw;
            }
        }
    }
}
