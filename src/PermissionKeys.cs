namespace Galvinor.Permissions;

/// <summary>
/// Единая точка правды ключей кеша пермишенов. Все сервисы проекта через этот хелпер ходят к
/// общему кешу. Дублировать построение ключа где-либо ещё запрещено.
/// </summary>
public static class PermissionKeys
{
    /// <summary>
    /// Changing the format changes every cache key; all writers and readers go through this helper,
    /// so they stay consistent.
    /// </summary>
    private const string Delimiter = ":";

    /// <summary>
    /// Example: user:3f2504e0-4f89-11d3-9a0c-0305e82c3301:permissions, with the Guid in its default
    /// "D" format.
    /// </summary>
    public static string UserPermissions(Guid userId) =>
        $"user{Delimiter}{userId}{Delimiter}permissions";
}
