/*
 * Marks a class the module host can add: the host calls its static InitializeModule(IModuleInitialization).
 */
namespace Alvezo.Shared.Modules.Interfaces;

public interface IMainBase
{
}
