using System.Collections.Frozen;
using Galvinor.Permissions.Abstractions;
using Microsoft.Extensions.Caching.Memory;

namespace Galvinor.Permissions;

public class PermissionService : IPermissionService
{
    // Срок хранения набора пермишенов в кеше (отсчитывается от момента записи).
    internal static readonly TimeSpan CacheDuration = TimeSpan.FromHours(1);

    private readonly IMemoryCache _cache;
    private readonly AuthorizationHttpClient _authorizationHttpClient;

    public PermissionService(IMemoryCache cache, AuthorizationHttpClient authorizationHttpClient)
    {
        _cache = cache;
        _authorizationHttpClient = authorizationHttpClient;
    }

    public async Task<bool> HasPermission(Guid userId, string permission)
    {
        PermissionsCacheConsoleLogger.LogCacheRequest(userId, permission);
        var permissions = await UserPermissions(userId);

        return permissions.Contains(permission);
    }

    public async Task<IReadOnlySet<string>> UserPermissions(Guid userId, CancellationToken ct = default)
    {
        var cacheKey = PermissionKeys.UserPermissions(userId);

        // Кеш хранит неизменяемый набор: TryGetValue отдаёт ссылку напрямую, без копии.
        if (_cache.TryGetValue(cacheKey, out FrozenSet<string>? cachedPermissions) && cachedPermissions != null)
            return cachedPermissions;

        // Failures arrive as null: no permissions now, and nothing cached, so the next call asks again.
        var requested = await _authorizationHttpClient.GetUserPermissions(userId);
        if (requested == null)
            return FrozenSet<string>.Empty;
        // Ordinal comparison makes Contains case-sensitive, e.g. "Orders.Read" does not match
        // "orders.read".
        var permissions = requested.ToFrozenSet(StringComparer.Ordinal);
        _cache.Set(cacheKey, permissions, CacheDuration);

        return permissions;
    }
}
