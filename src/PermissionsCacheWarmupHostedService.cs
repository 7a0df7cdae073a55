using System.Collections.Frozen;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Galvinor.Permissions;

/// <summary>
/// Фоновая служба прогрева кеша пермишенов — компенсация ленивости «холодного» старта.
///
/// При старте делает один батч-запрос за всеми пермишенами всех пользователей (см.
/// <see cref="AuthorizationHttpClient.GetAllUserPermissions"/>) и складывает результат в кеш с тем же
/// срокам и ключом, что использует <see cref="PermissionService.UserPermissions"/>. В итоге свежая
/// реплика сервиса стартует уже прогретой, без одного HTTP-обращения к микросервису на каждого
/// пользователя.
///
/// Не валит приложение: ошибки/пустой ответ просто оставляют кеш пустым, и он
/// добирается лениво по одному запросу при обычном HasPermission. Таким образом, присутствие этой
/// службы никогда не ухудшает поведение, а только добавляет уже готовые записи.
///
/// Служба живёт в корневом провайдере, поэтому для получения <see cref="AuthorizationHttpClient"/>
/// создаётся собственный scope.
/// </summary>
public class PermissionsCacheWarmupHostedService : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IMemoryCache _cache;

    public PermissionsCacheWarmupHostedService(IServiceScopeFactory scopeFactory, IMemoryCache cache)
    {
        _scopeFactory = scopeFactory;
        _cache = cache;
    }

    /// <summary>
    /// The host awaits this before starting, so a slow batch request delays application startup
    /// until its response or the client timeout.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // IHostedService живёт в корневом провайдере: для разрешения клиента нужен свой scope,
        // который освобождается по выходу из метода.
        using var scope = _scopeFactory.CreateScope();
        var authorizationHttpClient = scope.ServiceProvider.GetRequiredService<AuthorizationHttpClient>();

        // Один батч-запрос вместо обхода всех пользователей по одному.
        var allPermissions = await authorizationHttpClient.GetAllUserPermissions(cancellationToken);

        // An empty dictionary from any failure simply skips the loop; users absent from the
        // response are filled lazily later.
        foreach (var (userId, permissions) in allPermissions)
        {
            var key = PermissionKeys.UserPermissions(userId);

            // Ключ, тип значения и срок — как в PermissionService.UserPermissions, чтобы записи прогрева и записи
            // ленивого кеширования взаимозаменяемо использовали один cache entry.
            _cache.Set(key, permissions.ToFrozenSet(StringComparer.Ordinal), PermissionService.CacheDuration);

            PermissionsCacheConsoleLogger.LogAddedToCache(userId, permissions);
        }

        PermissionsCacheConsoleLogger.LogWholeCache(_cache);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
