namespace Galvinor.Permissions.Abstractions;

/// <summary>
/// Проверка пермишенов пользователя через сервис пермишенов с кешированием набора.
/// </summary>
public interface IPermissionService
{
    /// <summary>Есть ли у пользователя указанный пермишен (сравнение с учётом регистра).</summary>
    Task<bool> HasPermission(Guid userId, string permission);

    /// <summary>Полный набор пермишенов пользователя; при сбое сервиса — пустой набор.</summary>
    Task<IReadOnlySet<string>> UserPermissions(Guid userId, CancellationToken ct = default);
}
