/*
 * Serves a fixed block of pseudo-random bytes over HTTP on a free loopback port. Plain GETs get
 * the whole file, and Range requests get 206 with the requested slice, each range start being
 * recorded for tests. The constructor starts the listener and an accept loop, each request is
 * answered on its own task, and Dispose closes the listener, which ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace GalteNo.Tests.Download;

/// <summary>
/// Serves one generated file over HTTP on 127.0.0.1, with the Range requests aria2 sends on resume.
/// </summary>
internal sealed class LoopbackFileServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackFileServer(int size)
    {
        Data = new byte[size];
        // The fixed seed gives the same bytes on every run.
        new Random(5).NextBytes(Data);
        // Binding to port 0 lets the OS choose a free port, which is released and then handed to
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Url = $"http://127.0.0.1:{port}/file.bin";
        // Not awaited; the loop runs until the listener closes.
        _ = AcceptAsync();
    }

    public byte[] Data { get; }

    public string Url { get; }

    /// <summary>
    /// A concurrent collection, since requests are answered on parallel tasks.
    /// </summary>
    public ConcurrentBag<long> RangeStarts { get; } = [];

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return; // closed
            }

            // Each request gets its own task, so a slow or throttled transfer does not block the
            // next accept.
            _ = Task.Run(() => RespondAsync(context));
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        var response = context.Response;
        // Inclusive bounds covering the whole file unless a Range header narrows them.
        long start = 0, end = Data.Length - 1;
        if (context.Request.Headers["Range"] is { } range && range.StartsWith("bytes="))
        {
            // "bytes=1000-" splits into "1000" and "", so an open end keeps the last byte, while a
            // given end is clamped to it.
            var bounds = range[6..].Split('-');
            start = long.Parse(bounds[0]);
            if (bounds[1].Length > 0) end = Math.Min(end, long.Parse(bounds[1]));
            RangeStarts.Add(start);
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{end}/{Data.Length}");
        }

        response.AddHeader("Accept-Ranges", "bytes");
        // Inclusive length: a request for bytes 1000-2097151 sends 2,096,152 bytes.
        response.ContentLength64 = end - start + 1;
        try
        {
            await response.OutputStream.WriteAsync(Data.AsMemory((int)start, (int)(end - start + 1)));
            response.Close();
        }
        catch (Exception)
        {
            response.Abort(); // aria2 dropped the connection (pause, remove, stop)
        }
    }
}
