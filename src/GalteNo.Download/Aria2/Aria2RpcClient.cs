using System.Text.Json;
using GalteNo.Common.Results;

namespace GalteNo.Download.Aria2;

/// <summary>
/// JSON-RPC 2.0 over HTTP to the aria2c run by <see cref="IAria2ProcessManager"/>. Port and secret are
/// read on every call, so a restarted process is reached without a new client.
/// </summary>
public sealed class Aria2RpcClient
{
    private readonly HttpClient _httpClient;
    private readonly IAria2ProcessManager _processManager;

    public Aria2RpcClient(HttpClient httpClient, IAria2ProcessManager processManager)
    {
        _httpClient = httpClient;
        _processManager = processManager;
    }

    /// <summary>Calls one aria2 method; the secret token goes first in its parameters.</summary>
    public Task<Result<JsonElement>> CallAsync(string method, CancellationToken cancellationToken, params object[] args) =>
        SendAsync(method, [Token, .. args], cancellationToken);

    /// <summary>
    /// system.multicall: the result holds, per call, either a one-item array with its result or an
    /// error object with code and message.
    /// </summary>
    public Task<Result<JsonElement>> MulticallAsync(IEnumerable<(string Method, object[] Args)> calls, CancellationToken cancellationToken) =>
        SendAsync("system.multicall",
            [calls.Select(c => new { methodName = c.Method, @params = (object[])[Token, .. c.Args] }).ToArray()],
            cancellationToken);

    private string Token => "token:" + _processManager.Secret;

    private async Task<Result<JsonElement>> SendAsync(string method, object[] parameters, CancellationToken cancellationToken)
    {
        var request = new { jsonrpc = "2.0", id = "galteno", method, @params = parameters };
        try
        {
            // A buffered body: aria2 does not read chunked requests. Errors come with a non-2xx status
            // and a JSON-RPC error body, so the body is read either way.
            using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(request));
            using var response = await _httpClient
                .PostAsync($"http://127.0.0.1:{_processManager.Port}/jsonrpc", content, cancellationToken)
                .ConfigureAwait(false);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (document.RootElement.TryGetProperty("error", out var error))
            {
                return Result.Failure<JsonElement>(new Error("Download.EngineError", error.GetProperty("message").GetString() ?? method));
            }

            return Result.Success(document.RootElement.GetProperty("result").Clone());
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return Result.Failure<JsonElement>(new Error("Download.EngineUnreachable", "برنامهٔ دانلود (aria2c) در دسترس نیست: " + ex.Message));
        }
    }
}
