/*
 * Lets one caller at a time write the world: EnterAsync waits on a single-slot semaphore and
 * returns a handle whose disposal frees it.
 */
namespace Lorrotia.Brain.Session;

/// <summary>One-at-a-time guard for exclusive world writes.</summary>
public sealed class WorldGate
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task<IDisposable> EnterAsync(CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        return new Release(_semaphore);
    }

    private sealed class Release(SemaphoreSlim semaphore) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Only the first Dispose releases, so disposing twice cannot free the slot twice.
            if (Interlocked.Exchange(ref _done, 1) == 0) semaphore.Release();
        }
    }
}
