using System.IO.Pipes;

namespace GalteNo.UI.Services;

/// <summary>
/// One launcher per user session: a named mutex says who is first, and a local pipe carries a
/// later launch's arguments (joined by spaces) to the first one.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private static readonly string Name = "GalteNo.SingleInstance." + Environment.UserName;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    public SingleInstanceCoordinator()
    {
        _mutex = new Mutex(true, Name, out var createdNew);
        IsFirstInstance = createdNew;
    }

    public bool IsFirstInstance { get; }

    /// <summary>Hands the arguments to the running launcher; false when none answered within two seconds.</summary>
    public static async Task<bool> TryForwardToExistingInstanceAsync(string[] args)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            await pipe.ConnectAsync(2000);
            await using var writer = new StreamWriter(pipe);
            await writer.WriteLineAsync(string.Join(' ', args));
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Passes each forwarded message to <paramref name="onMessage"/>, on a pool thread, until disposed.</summary>
    public void StartListening(Action<string> onMessage)
    {
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    using var reader = new StreamReader(pipe);
                    var message = await reader.ReadLineAsync(_stop.Token);
                    if (message is not null)
                    {
                        onMessage(message);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // Also raised while another launcher holds the pipe: wait instead of spinning.
                    await Task.Delay(1000);
                }
            }
        });
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (IsFirstInstance)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }
        _mutex.Dispose();
    }
}
