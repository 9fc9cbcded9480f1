/*
 * The real file system, with the storage folder of its scope created and named as Root.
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
        Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            AppDomain.CurrentDomain.FriendlyName);
        Directory.CreateDirectory(Root);
        logger.LogDebug("Storage folder of scope {Scope}: {Root}", scope, Root);
    }

    public string Root { get; }
}
