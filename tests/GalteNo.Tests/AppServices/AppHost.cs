using System.Collections.Concurrent;
using System.Net;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using GalteNo.Api.DependencyInjection;
using GalteNo.AppServices;
using GalteNo.AppServices.DependencyInjection;
using GalteNo.Common.Security;
using GalteNo.Download.Aria2;
using GalteNo.Download.DependencyInjection;
using GalteNo.Infrastructure.DependencyInjection;
using GalteNo.Installation.DependencyInjection;
using GalteNo.Storage.DependencyInjection;
using GalteNo.Tests.Storage;
using GalteNo.UI.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;

namespace GalteNo.Tests.AppServices;

/// <summary>
/// The launcher's modules joined as App.xaml.cs joins them, with the UI's messenger and notifier,
/// on a migrated temp data folder. The site is answered by <see cref="Site"/>.
/// </summary>
internal sealed class AppHost : HttpMessageHandler, IAsyncDisposable
{
    public const string SiteUrl = "http://127.0.0.1:5099/site";

    private readonly string? _previousDataHome;
    private readonly ServiceProvider _services;
    private readonly HttpMessageInvoker _network = new(new SocketsHttpHandler());

    private AppHost(IDictionary<string, string?>? settings)
    {
        Folder = Directory.CreateTempSubdirectory("galteno-app-").FullName;
        _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);

        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Website:BaseUrl"] = SiteUrl })
            .AddInMemoryCollection(settings ?? new Dictionary<string, string?>())
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<ISecretProtector, MarkerProtector>();
        services.AddApiModule(configuration);
        services.AddDownloadModule(configuration);
        services.AddInstallationModule(configuration);
        services.AddStorageModule(configuration);
        services.AddAppServicesModule(configuration);
        services.AddInfrastructureModule(configuration);
        services.AddSingleton<TimeProvider>(Clock);
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IAppMessenger, AppMessenger>();
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = this));
        _services = services.BuildServiceProvider();
    }

    public string Folder { get; }

    /// <summary>The system clock, moved on by a test where a rule needs more time than a test takes.</summary>
    public TestClock Clock { get; } = new();

    /// <summary>The site's answer to a request; a throw is a dropped connection.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Site { get; set; } = _ => Reply(200, "{}");

    /// <summary>Each request as "METHOD path", with the cookie and body it carried.</summary>
    public ConcurrentQueue<(string Line, string? Cookie, string? Body)> Requests { get; } = new();

    public static async Task<AppHost> StartAsync(IDictionary<string, string?>? settings = null)
    {
        var host = new AppHost(settings);
        // As the launcher's host does at start.
        foreach (var service in host._services.GetServices<IHostedService>())
            await service.StartAsync(default);
        await host._services.MigrateStorageAsync();
        return host;
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public static HttpResponseMessage Reply(int status, string json) =>
        new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>A site token for user 7 that expires at the given time.</summary>
    public static string Token(DateTime expiresAtUtc)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{Part("{\"alg\":\"HS256\"}")}.{Part($"{{\"userId\":7,\"mobile\":\"09120000000\",\"exp\":{new DateTimeOffset(expiresAtUtc).ToUnixTimeSeconds()}}}")}.sig";
    }

    public async Task SignInAsync() =>
        Assert.True((await Get<IAccountSessionService>().SignInAsync(Token(DateTime.UtcNow.AddDays(1)))).IsSuccess);

    /// <summary>Waits for a background step, such as a fire-and-forget site call.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only the site is faked; aria2's own RPC goes over the loopback network.
        if (!request.RequestUri!.AbsoluteUri.StartsWith(SiteUrl, StringComparison.Ordinal))
            return await _network.SendAsync(request, cancellationToken);
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        var cookie = request.Headers.TryGetValues("Cookie", out var values) ? string.Join("; ", values) : null;
        Requests.Enqueue(($"{request.Method} {request.RequestUri!.AbsolutePath[(new Uri(SiteUrl).AbsolutePath.Length + 1)..]}", cookie, body));
        return Site(request);
    }

    public async ValueTask DisposeAsync()
    {
        Get<IAria2ProcessManager>().Stop();
        await _services.DisposeAsync();
        // The launcher's messenger is process-wide: this host's services leave it with the host.
        WeakReferenceMessenger.Default.Reset();
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        // A page's background step may still write into the folder as it goes; a leftover stays in the temp folder.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

internal sealed class TestClock : TimeProvider
{
    public TimeSpan Offset { get; set; }

    public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
}
