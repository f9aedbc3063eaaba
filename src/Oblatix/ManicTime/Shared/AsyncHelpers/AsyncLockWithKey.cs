using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key: holders of the same key run one at a time, other keys do not
/// wait. With removeUnusedLocks a key's lock is dropped when nobody holds or waits for it.
/// </summary>
public class AsyncLockWithKey
{
    private readonly bool _removeUnusedLocks;
    private readonly Dictionary<object, KeyLock> _locks = new();

    public AsyncLockWithKey(bool removeUnusedLocks)
    {
        _removeUnusedLocks = removeUnusedLocks;
    }

    public async Task<IDisposable> LockAsync<TKey>(TKey key, CancellationToken cancellationToken)
    {
        KeyLock keyLock;
        lock (_locks)
        {
            if (!_locks.TryGetValue(key, out keyLock))
            {
                keyLock = new KeyLock();
                _locks.Add(key, keyLock);
            }
            keyLock.Users++;
        }

        try
        {
            await keyLock.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Release(key, keyLock, false);
            throw;
        }

        return Disposable.Create(() => Release(key, keyLock, true));
    }

    private void Release(object key, KeyLock keyLock, bool held)
    {
        lock (_locks)
        {
            if (held)
                keyLock.Semaphore.Release();
            keyLock.Users--;
            if (_removeUnusedLocks && keyLock.Users == 0)
                _locks.Remove(key);
        }
    }

    private class KeyLock
    {
        public SemaphoreSlim Semaphore { get; } = new(1, 1);
        public int Users { get; set; }
    }
}
