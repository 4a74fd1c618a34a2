namespace GalteNo.TranslationAgent;

/// <summary>
/// One agent per user session: a named mutex that only the first instance owns.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    internal const string MutexName = @"Local\LorvedexTranslationAgent";

    private readonly Mutex _mutex;

    private SingleInstanceGuard(Mutex mutex, bool isOwner)
    {
        _mutex = mutex;
        IsOwner = isOwner;
    }

    public bool IsOwner { get; }

    public static SingleInstanceGuard TryAcquire()
    {
        var mutex = new Mutex(true, MutexName, out var createdNew);
        return new SingleInstanceGuard(mutex, createdNew);
    }

    public void Dispose()
    {
        if (IsOwner)
        {
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }
}
