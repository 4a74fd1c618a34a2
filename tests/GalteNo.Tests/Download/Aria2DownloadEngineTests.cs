/*
 * Starts the real aria2c through the download module's service provider and drives it via
 * IDownloadEngine against a LoopbackFileServer that holds 2 MiB of random bytes. The tests cover
 * completion, pause and resume through a Range request, per-GID errors in batch status,
 * speed-limit options read back over raw RPC, and restart after a kill. Each test instance owns
 * its own server, temp folder and provider. Each test calls EnsureReadyAsync before its other
 * engine calls, and WaitForAsync polls status until a condition holds.
 */
using System.Diagnostics;
using GalteNo.Common.Results;
using GalteNo.Download;
using GalteNo.Download.Aria2;
using GalteNo.Download.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNo.Tests.Download;

/// <summary>
/// Runs the real aria2c, wired as AddDownloadModule wires it, against a loopback HTTP server.
/// Slow downloads come from aria2's own speed limits.
/// </summary>
public sealed class Aria2DownloadEngineTests : IDisposable
{
    /// <summary>
    /// A 16-hex-digit GID in aria2's format that no download here was given, so aria2 rejects it.
    /// </summary>
    private const string UnknownGid = "0123456789abcdef";
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes, large enough that a 256 KiB/s cap keeps the transfer
    /// running for seconds.
    /// </summary>
    private readonly LoopbackFileServer _server = new(2 * 1024 * 1024);
    private readonly string _directory = Directory.CreateTempSubdirectory("galteno-aria2-").FullName;
    private readonly ServiceProvider _services;
    private readonly IDownloadEngine _engine;

    public Aria2DownloadEngineTests()
    {
        // An empty configuration, so the module runs on its defaults.
        _services = new ServiceCollection().AddDownloadModule(new ConfigurationBuilder().Build()).BuildServiceProvider();
        _engine = _services.GetRequiredService<IDownloadEngine>();
    }

    public void Dispose()
    {
        // Ends the aria2c process first, while the provider that owns the manager is still alive,
        // then releases the server and the temp folder.
        _services.GetRequiredService<IAria2ProcessManager>().Stop();
        _services.Dispose();
        _server.Dispose();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task Download_completes_with_the_served_bytes()
    {
        Ok(await _engine.EnsureReadyAsync());
        var gid = (await _engine.AddDownloadAsync(_server.Url, _directory, "part1.bin")).Value;

        // The byte count and the file on disk are checked only once aria2 reports complete.
        var status = await WaitForAsync(gid, s => s.State == "complete");

        Assert.Equal(_server.Data.Length, status.TotalBytes);
        Assert.Equal(_server.Data, File.ReadAllBytes(Path.Combine(_directory, "part1.bin")));
    }

    [Fact]
    public async Task Pause_then_resume_continues_the_partial_file()
    {
        Ok(await _engine.EnsureReadyAsync());
        // Sets max concurrent downloads and an overall limit in KiB/s (the speed-limit test shows
        // 64 becomes 65536). So 256 caps the transfer at 262,144 B/s, and the 2 MiB file takes
        // about eight seconds, leaving time to pause it part way.
        Ok(await _engine.UpdateGlobalOptionsAsync(5, 256));
        var gid = (await _engine.AddDownloadAsync(_server.Url, _directory, "part1.bin")).Value;
        // Waits for the first bytes, so the pause lands on a partial file.
        await WaitForAsync(gid, s => s.CompletedBytes > 0);

        Ok(await _engine.PauseAsync(gid));
        var paused = await WaitForAsync(gid, s => s.State == "paused");
        // 0 lifts aria2's overall cap, so the resumed download finishes inside WaitForAsync's 15
        // seconds.
        Ok(await _engine.UpdateGlobalOptionsAsync(5, 0));
        Ok(await _engine.ResumeAsync(gid));
        await WaitForAsync(gid, s => s.State == "complete");

        // The paused count must lie strictly between 0 and the full size, and the server must have
        // seen a Range start past byte 0. Together these show the download continued instead of
        // starting over.
        Assert.InRange(paused.CompletedBytes, 1, _server.Data.Length - 1);
        Assert.Contains(_server.RangeStarts, start => start > 0);
        Assert.Equal(_server.Data, File.ReadAllBytes(Path.Combine(_directory, "part1.bin")));
    }

    [Fact]
    public async Task Unknown_gid_fails_alone_while_the_batch_reports_the_others()
    {
        Ok(await _engine.EnsureReadyAsync());
        var gid = (await _engine.AddDownloadAsync(_server.Url, _directory, "part1.bin")).Value;

        // The single call fails outright for the unknown GID. The batch call succeeds, keeps its
        // entries in request order and carries the error in that GID's own entry.
        var single = await _engine.GetStatusAsync(UnknownGid);
        var batch = await _engine.GetStatusBatchAsync([gid, UnknownGid]);

        Assert.Equal("Download.EngineError", single.Error.Code);
        Ok(batch);
        Assert.Equal(gid, batch.Value[0].Status!.Gid);
        Assert.Null(batch.Value[1].Status);
        Assert.Equal(UnknownGid, batch.Value[1].Gid);
        Assert.False(string.IsNullOrEmpty(batch.Value[1].ErrorMessage));
    }

    [Fact]
    public async Task Speed_limits_are_set_in_aria2()
    {
        // The raw RPC client reads the options back from aria2 itself, not from the engine.
        var rpc = _services.GetRequiredService<Aria2RpcClient>();
        Ok(await _engine.EnsureReadyAsync());
        Ok(await _engine.UpdateGlobalOptionsAsync(2, 64));
        var gid = (await _engine.AddDownloadAsync(_server.Url, _directory, "part1.bin")).Value;

        // Per-download limit in KiB/s: 32 becomes 32,768 bytes per second.
        Ok(await _engine.SetSpeedLimitAsync(gid, 32));

        // aria2 returns option values as strings in bytes, so 64 KiB/s reads back as "65536".
        var global = (await rpc.CallAsync("aria2.getGlobalOption", default)).Value;
        Assert.Equal("2", global.GetProperty("max-concurrent-downloads").GetString());
        Assert.Equal("65536", global.GetProperty("max-overall-download-limit").GetString());
        var own = (await rpc.CallAsync("aria2.getOption", default, gid)).Value;
        Assert.Equal("32768", own.GetProperty("max-download-limit").GetString());
    }

    [Fact]
    public async Task Manager_restarts_a_killed_aria2c_and_stops_it()
    {
        var manager = _services.GetRequiredService<IAria2ProcessManager>();
        Ok(await _engine.EnsureReadyAsync());
        // The first EnsureReadyAsync started aria2c and recorded its PID; killing it from outside
        // stands in for a crash.
        var killed = manager.ProcessId!.Value;
        using (var process = Process.GetProcessById(killed))
        {
            process.Kill();
            process.WaitForExit();
        }

        // EnsureReadyAsync must start a fresh process, and GetQueueAsync shows the new one answers
        // RPC.
        Ok(await _engine.EnsureReadyAsync());
        var restarted = manager.ProcessId!.Value;
        Ok(await _engine.GetQueueAsync());
        manager.Stop();

        Assert.NotEqual(killed, restarted);
        Assert.Null(manager.ProcessId);
        // Once Stop has run, the PID no longer names a running process, so GetProcessById throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(restarted));
    }

    /// <summary>
    /// Asserts success and puts the error message in the assertion text when it fails.
    /// </summary>
    private static void Ok(Result result) => Assert.True(result.IsSuccess, result.IsFailure ? result.Error.Message : null);

    /// <summary>
    /// Polls every 50 ms and returns the first status that meets the condition. A failed status
    /// call fails the test at once. The deadline is checked only after the condition, so a match on
    /// the last poll still counts, and after 15 seconds it throws a timeout naming the last state.
    /// </summary>
    private async Task<DownloadEngineStatus> WaitForAsync(string gid, Func<DownloadEngineStatus, bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            var status = await _engine.GetStatusAsync(gid);
            Ok(status);
            if (condition(status.Value)) return status.Value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"{gid} stayed {status.Value.State}");
            await Task.Delay(50);
        }
    }
}
