using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.Common.Configuration;
using GalteNo.Infrastructure.PublisherConfig;

namespace GalteNo.Infrastructure.DependencyInjection;

public static class InfrastructureModule
{
    public static IServiceCollection AddInfrastructureModule(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<LorvedexOptions>(configuration.GetSection("Lorvedex"));

        // PostConfigure runs after every Configure, so PublisherId is always 2067, whatever the
        // "Lorvedex" section or the override file holds.
        services.PostConfigure<LorvedexOptions>(options =>
        {
            options.PublisherId = 2067;
        });

        services.Configure<PublicApiOptions>(configuration.GetSection("PublicApi"));

        // Singleton is fine because the store keeps no per-call state.
        services.AddSingleton<IPublisherConfigStore, PublisherConfigStore>();

        return services;
    }
}
