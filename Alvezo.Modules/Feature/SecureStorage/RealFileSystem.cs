/*
 * The real file system for a storage scope.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;

namespace Alvezo.Modules.Feature.SecureStorage;

public enum SecureStorageScope
{
    Application
}

public class RealFileSystem : FileSystem
{
    public RealFileSystem(ILogger logger, SecureStorageScope scope)
    {
    }
}
