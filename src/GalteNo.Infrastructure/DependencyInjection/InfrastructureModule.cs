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

        // PostConfigure runs after every Configure, so PublisherId falls back to 2067 only when
        // neither the "Lorvedex" section nor the override file sets it.
        services.PostConfigure<LorvedexOptions>(options =>
        {
            if (options.PublisherId == default)
            {
                options.PublisherId = 2067;
            }
        });

        services.Configure<PublicApiOptions>(configuration.GetSection("PublicApi"));

        // Singleton is fine because the store keeps no per-call state.
        services.AddSingleton<IPublisherConfigStore, PublisherConfigStore>();

        return services;
    }
}
