using Microsoft.Extensions.Caching.Memory;

namespace Galvinor.Permissions;

/// <summary>
/// Локально-ориентированная реализация активной инвалидации кеша пермишенов.
///
/// Удаляет запись кеша сразу же, без ожидания истечения срока (<see cref="PermissionService.CacheDuration"/>).
/// При последующем запросе пермишенов сервис сразу же идёт за свежим список в микросервис и кладёт
/// новую запись в кеш с полным <c>CacheDuration</c>.
/// </summary>
public class CacheInvalidator : ICacheInvalidator
{
    private readonly IMemoryCache _cache;

    public CacheInvalidator(IMemoryCache cache)
    {
        _cache = cache;
    }

    /// <inheritdoc/>
    public void InvalidateCache(Guid userId)
    {
        // Must build the key through PermissionKeys so it matches what PermissionService and
        // warmup write.
        var cacheKey = PermissionKeys.UserPermissions(userId);
        // Removing a missing key is a no-op, which makes repeated calls harmless.
        _cache.Remove(cacheKey);
    }
}
