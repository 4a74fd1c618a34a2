/*
 * Gives the API tests a fake website. Client resolves a client from the program's real
 * AddApiModule wiring but swaps every HTTP client's primary handler for this fake. SendAsync
 * records the method, URL, cookie, authorization and body of the latest request, then returns
 * whatever the reply function produces. AssertRequest checks those recorded values against an
 * expected method, path and JSON body.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using GalteNo.Api.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace GalteNo.Tests.Api;

/// <summary>
/// Stands in for the site behind the clients AddApiModule registers: it records the last request
/// and answers every request with a fresh reply (or fails like a dropped connection).
/// </summary>
internal sealed class FakeSite : HttpMessageHandler
{
    public const string BaseUrl = "http://127.0.0.1:5099/site";

    /// <summary>
    /// The reply function runs once per request, so each response is a new message.
    /// </summary>
    private readonly Func<HttpResponseMessage> _reply;

    public FakeSite(Func<HttpResponseMessage> reply) => _reply = reply;

    /// <summary>Status 0 means the network fails.</summary>
    public FakeSite(int status, string? json = null)
        : this(() => status == 0 ? throw new HttpRequestException("connection refused") : Reply(status, json))
    {
    }

    /// <summary>
    /// These properties are overwritten on each send and hold only the latest request.
    /// </summary>
    public HttpMethod? Method { get; private set; }
    public string? Url { get; private set; }
    public string? Cookie { get; private set; }
    public string? Authorization { get; private set; }
    public string? Body { get; private set; }

    /// <summary>
    /// A null json becomes an empty body, not a missing one.
    /// </summary>
    public static HttpResponseMessage Reply(int status, string? json) => new((HttpStatusCode)status)
    {
        Content = new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json")
    };

    /// <summary>A client as the program wires it, with this fake as the primary handler.</summary>
    public T Client<T>() where T : notnull
    {
        // The clients read their base address from Website:BaseUrl, so requests resolve under
        // BaseUrl.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Website:BaseUrl"] = BaseUrl })
            .Build();
        var services = new ServiceCollection().AddApiModule(configuration);
        // ConfigureAll reaches every named HttpClient, so whichever client T uses sends through
        // this fake. Each call builds a new service provider.
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = this));
        return services.BuildServiceProvider().GetRequiredService<T>();
    }

    public void AssertRequest(string method, string path, string? json = null)
    {
        Assert.Equal(method, Method?.Method);
        Assert.Equal($"{BaseUrl}/{path}", Url);
        if (json is not null)
            Assert.True(JsonNode.DeepEquals(JsonNode.Parse(json), JsonNode.Parse(Body!)), Body);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Method = request.Method;
        Url = request.RequestUri?.AbsoluteUri;
        // Several Cookie values are joined with "; ".
        Cookie = request.Headers.TryGetValues("Cookie", out var cookie) ? string.Join("; ", cookie) : null;
        Authorization = request.Headers.Authorization?.ToString();
        Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // The request is recorded before the reply runs, so a throwing reply (status 0) still
        // leaves it for assertions.
        return _reply();
    }
}
