/*
 * Registers the carrier token processors, the token and lock managers, and a Redis distributed
 * cache whose connection string and instance name come from configuration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MileTia.Common.Interfaces;
using MileTia.Common.Processors;
using MileTia.Common.Utilities;

namespace MileTia.Common.Extensions;

public static class TokenProcessorExtension
{
    public static IServiceCollection AddTokenProcessor(this IServiceCollection services,
        IConfiguration configuration)
    {
        // The USPS processor is scoped and takes IHttpClientFactory, which the plain AddHttpClient
        // call registers. The other processors are typed clients.
        services.AddHttpClient<IUpsTokenProcessor, UpsTokenProcessor>();
        services.AddHttpClient<IFedExTokenProcessor, FedExTokenProcessor>();
        services.AddScoped<IUspsTokenProcessor, UspsTokenProcessor>();

        services.AddHttpClient();
        services.AddHttpClient<IPsvTokenProcessor, PsvTokenProcessor>();

        // These are singletons, so every scope shares one token store and one lock manager.
        services.AddSingleton<ITokenManager, TokenManager>();
        services.AddSingleton<IDistributedLockManager, DistributedLockManager>();

        services.AddStackExchangeRedisCache(options =>
        {
            options.Configuration = configuration["RedisCache:ConnectionString"];
            options.InstanceName = configuration["RedisCache:InstanceName"];
        });

        return services;

    }
}
