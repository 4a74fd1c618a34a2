using System.Net;
using System.Text;
using System.Text.Json;

namespace GalteNo.Tests.Agent;

/// <summary>
/// Stands in for a language-model endpoint: it records every request and answers from a queue of
/// (status, body) replies, or waits forever on a null body so the attempt times out.
/// </summary>
internal sealed class FakeModelApi : HttpMessageHandler
{
    private readonly Queue<(int Status, string? Body)> _replies;

    public FakeModelApi(params (int Status, string? Body)[] replies) => _replies = new(replies);

    public List<(string Url, string? Authorization, string? GoogleKey, JsonElement Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement.Clone();
        Requests.Add((request.RequestUri!.ToString(), request.Headers.Authorization?.ToString(),
            request.Headers.TryGetValues("x-goog-api-key", out var key) ? key.Single() : null, body));
        var (status, reply) = _replies.Dequeue();
        if (reply is null)
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }

        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(reply!, Encoding.UTF8, "application/json") };
    }
}
