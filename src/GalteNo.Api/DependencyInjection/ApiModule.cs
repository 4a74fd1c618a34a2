using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNo.Api.DependencyInjection;

public static class ApiModule
{
    /// <summary>
    /// Registers the site's clients as typed HttpClients. All of them call relative <c>api/...</c>
    /// paths against <c>Website:BaseUrl</c>, the same key the rest of the app reads for the site.
    /// </summary>
    public static IServiceCollection AddApiModule(this IServiceCollection services, IConfiguration configuration)
    {
        // The trailing slash keeps a base with a path (https://host/site) in the relative paths.
        var baseAddress = new Uri((configuration["Website:BaseUrl"] ?? "https://site.example").TrimEnd('/') + "/");
        void UseSite(HttpClient client) => client.BaseAddress = baseAddress;

        services.AddHttpClient<IPublicAccountApiClient, PublicAccountApiClient>(UseSite);
        services.AddHttpClient<IHardwareBenchmarkApiClient, HardwareBenchmarkApiClient>(UseSite);
        services.AddHttpClient<ILorvedexFeedApiClient, LorvedexFeedApiClient>(UseSite);
        services.AddHttpClient<ITranslationSharingClient, TranslationSharingClient>(UseSite);

        return services;
    }
}
