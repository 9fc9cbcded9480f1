/*
 * Runs a caller's blocking or asynchronous action against a supplied unit of work.
 */
using System;
using System.Threading.Tasks;

namespace MibeNex.Shared.Interfaces;

public interface IUnitOfWorkExecutor
{
    void Execute(Action<IUnitOfWork> unitOfWorkAction);
    Task ExecuteAsync(Func<IUnitOfWork, Task> unitOfWorkAction);
}
