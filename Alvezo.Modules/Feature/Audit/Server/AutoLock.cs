/// <summary>
/// Blocks until it acquires the semaphore when created, and releases it when disposed at the end of
/// a using scope.
/// </summary>
public readonly struct AutoLock : IDisposable
{
    private readonly SemaphoreSlim _semaphore;

    public AutoLock(SemaphoreSlim semaphore)
    {
        _semaphore = semaphore;
        
        _semaphore.Wait();
    }

    public void Dispose()
    {
        _semaphore.Release();
    }
}
