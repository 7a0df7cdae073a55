namespace Galvinor.Permissions;

public class AuthServiceOptions
{
    /// <summary>Базовый адрес сервиса, отдающего пермишены (например, http://localhost:5050).</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Пути эндпоинтов сервиса пермишенов (метод GET, пути задаются конфигурацией).</summary>
    public AuthServiceEndpoints Endpoints { get; set; } = new();
}

/// <summary>
/// Both paths default to empty, which would make requests hit BaseAddress itself; nothing here
/// validates them.
/// </summary>
public class AuthServiceEndpoints
{
    /// <summary>Путь эндпоинта пермишенов одного пользователя (GET, к пути добавляется идентификатор пользователя).</summary>
    public string UserPermissions { get; set; } = string.Empty;
    
    /// <summary>
    /// Path of the batch endpoint used by cache warmup, requested without parameters.
    /// </summary>
    public string AllPermissions { get; set; } = string.Empty;
}
