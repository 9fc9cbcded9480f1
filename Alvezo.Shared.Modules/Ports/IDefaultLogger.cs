/*
 * Hands out loggers before the service container exists; they write once the host's logging is
 * built and drop what comes earlier.
 */
using Microsoft.Extensions.Logging;

namespace Alvezo.Shared.Modules.Ports;

public interface IDefaultLogger
{
    ILogger<T> GetUninitializedFrameworkLogger<T>();
}
