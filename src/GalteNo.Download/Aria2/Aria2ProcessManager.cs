using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using GalteNo.Common.Results;

namespace GalteNo.Download.Aria2;

/// <summary>
/// Runs one aria2c with JSON-RPC on a free loopback port and a random secret, and starts a new one
/// (new port and secret) when the previous process has died.
/// </summary>
public sealed class Aria2ProcessManager : IAria2ProcessManager
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;

    public int Port { get; private set; }

    public string Secret { get; private set; } = "";

    public int? ProcessId => _process is { HasExited: false } process ? process.Id : null;

    public async Task<Result> EnsureStartedAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_process is { HasExited: false }) return Result.Success();
            _process?.Dispose();
            _process = null;

            Port = FreeLoopbackPort();
            Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var startInfo = new ProcessStartInfo(FindExecutable()) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in new[]
            {
                "--enable-rpc=true", "--rpc-listen-all=false", $"--rpc-listen-port={Port}", $"--rpc-secret={Secret}",
                // aria2c ends by itself when the launcher goes away without calling Stop().
                $"--stop-with-process={Environment.ProcessId}", "--quiet=true"
            })
            {
                startInfo.ArgumentList.Add(argument);
            }

            Process process;
            try
            {
                process = Process.Start(startInfo)!;
            }
            catch (Win32Exception ex)
            {
                return Result.Failure(new Error("Download.EngineStartFailed", "برنامهٔ دانلود (aria2c) اجرا نشد: " + ex.Message));
            }

            var deadline = DateTime.UtcNow + StartTimeout;
            while (true)
            {
                if (process.HasExited)
                {
                    var code = process.ExitCode;
                    process.Dispose();
                    return Result.Failure(new Error("Download.EngineStartFailed", $"برنامهٔ دانلود (aria2c) با کد {code} بسته شد."));
                }

                if (await RpcAnswersAsync(Port, cancellationToken).ConfigureAwait(false)) break;

                if (DateTime.UtcNow > deadline)
                {
                    process.Kill();
                    process.Dispose();
                    return Result.Failure(new Error("Download.EngineStartFailed", "برنامهٔ دانلود (aria2c) پاسخ نداد."));
                }

                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }

            _process = process;
            return Result.Success();
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Stop()
    {
        _gate.Wait();
        try
        {
            if (_process is null) return;
            _process.Kill();
            _process.WaitForExit(2000);
            _process.Dispose();
            _process = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The Windows build ships aria2c.exe beside the application; elsewhere aria2c comes from the PATH.
    /// </summary>
    private static string FindExecutable()
    {
        var local = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "aria2c.exe" : "aria2c");
        return File.Exists(local) ? local : "aria2c";
    }

    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task<bool> RpcAnswersAsync(int port, CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
