using Microsoft.Extensions.Caching.Memory;

namespace Galvinor.Permissions;

/// <summary>
/// Вывод состояния кеша пермишенов в консоль — для демонстрации и проверки прогрева/инвалидации кеша.
/// </summary>
internal static class PermissionsCacheConsoleLogger
{
    public static void LogWholeCache(IMemoryCache cache)
    {
        Console.WriteLine("[Permissions cache] Текущее содержимое кеша:");

        // IMemoryCache не даёт перечислить все ключи, поэтому читаем через реализацию MemoryCache.
        if (cache is not MemoryCache memoryCache)
        {
            Console.WriteLine("  (перечисление ключей недоступно для текущей реализации IMemoryCache)");
            return;
        }

        var empty = true;
        // Keys is only available on the concrete MemoryCache; entries may expire between
        // enumeration and the read below.
        foreach (var key in memoryCache.Keys)
        {
            empty = false;
            // FrozenSet values match IReadOnlySet, so an entry removed or expired after Keys was
            // read falls into the else branch.
            if (cache.TryGetValue<IReadOnlySet<string>>(key, out var value) && value != null)
                Console.WriteLine($"  {key}: [{string.Join(", ", value)}]");
            else
                Console.WriteLine($"  {key}: (значение не является набором строк)");
        }

        if (empty)
        {
            Console.WriteLine("  (кеш пуст)");
        }
    }

    /// <summary>Сообщение о запросе пермишена из кеша.</summary>
    public static void LogCacheRequest(Guid userId, string permission)
        => Console.WriteLine($"[Permissions cache] Запрос пермишена '{permission}' для пользователя {userId}");

    /// <summary>Сообщение о добавлении пермишенов пользователя в кеш.</summary>
    public static void LogAddedToCache(Guid userId, HashSet<string> permissions)
        => Console.WriteLine(
            $"[Permissions cache] В кеш добавлены пермишены пользователя {userId}: [{string.Join(", ", permissions)}]");
}
