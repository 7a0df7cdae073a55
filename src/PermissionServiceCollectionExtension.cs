using Galvinor.Permissions.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;

namespace Galvinor.Permissions;

public static class PermissionServiceCollectionExtension
{
    /// <summary>
    /// Связывает <see cref="AuthServiceOptions"/> с переданной секцией конфигурации и регистрирует
    /// клиентские сервисы сервиса пермишенов.
    /// </summary>
    public static IServiceCollection AddPermissionService(
        this IServiceCollection services,
        IConfigurationSection authServiceSection)
    {
        services.Configure<AuthServiceOptions>(authServiceSection);
        return services.AddPermissionServiceCore();
    }

    /// <summary>
    /// Настраивает <see cref="AuthServiceOptions"/> программно.
    /// Подходит для тестов и окружений, где доступнее прямая загрузка конфигурации,
    /// чем IConfiguration-секция.
    /// </summary>
    public static IServiceCollection AddPermissionService(
        this IServiceCollection services,
        Action<AuthServiceOptions> configureOptions)
    {
        services.Configure(configureOptions);
        return services.AddPermissionServiceCore();
    }

    private static IServiceCollection AddPermissionServiceCore(this IServiceCollection services)
    {
        // Scoped service over a singleton cache, so all scopes share the same entries.
        services.AddScoped<IPermissionService, PermissionService>();

        // Singleton is fine because it holds only the singleton IMemoryCache.
        services.AddSingleton<ICacheInvalidator, CacheInvalidator>();

        services.AddHttpClient<AuthorizationHttpClient>((serviceProvider, httpClient) =>
        {
            var options = serviceProvider.GetRequiredService<IOptions<AuthServiceOptions>>().Value;
            // Checked lazily, when the first AuthorizationHttpClient is created, so a missing
            // BaseUrl surfaces in warmup or the first request, not at registration.
            if (string.IsNullOrWhiteSpace(options.BaseUrl))
            {
                throw new InvalidOperationException(
                    "Не задан базовый адрес сервиса пермишенов (AuthServiceOptions.BaseUrl).");
            }
            // new Uri throws UriFormatException for a non-absolute BaseUrl.
            httpClient.BaseAddress = new Uri(options.BaseUrl);
        });

        // AddMemoryCache is idempotent, so the application may register it too and share one
        // instance.
        services.AddMemoryCache();

        // Прогрев кеша пермишенов: фоновая служба одним батч-запросом наполняет кеш при старте
        // (см. PermissionsCacheWarmupHostedService). Регистрируется здесь, чтобы её получали все потребители
        // универсального клиента; фоновый сбой не роняет приложение и кеш добирается лениво.
        services.AddHostedService<PermissionsCacheWarmupHostedService>();

        return services;
    }
}
