using System.Net.Http.Json;
using Microsoft.Extensions.Options;

namespace Galvinor.Permissions;

/// <summary>
/// Typed HttpClient registered in PermissionServiceCollectionExtension; every failure path is
/// converted into a null or empty result instead of an exception, so callers never see transport or
/// parse errors.
/// </summary>
public class AuthorizationHttpClient
{
    private readonly HttpClient _httpClient;
    private readonly AuthServiceEndpoints _endpoints;

    public AuthorizationHttpClient(HttpClient httpClient, IOptions<AuthServiceOptions> options)
    {
        _httpClient = httpClient;
        _endpoints = options.Value.Endpoints;
    }

    public async Task<HashSet<string>?> GetUserPermissions(Guid userId)
    {
        // The path is relative, so it resolves against BaseAddress set at registration; a
        // UserPermissions path with a trailing slash would produce a double slash here.
        var requestUri = $"{_endpoints.UserPermissions}/{userId}";

        try
        {
            using var response = await _httpClient.GetAsync(requestUri);

            // Any non-2xx answer, including 404 for an unknown user, is treated as "no
            // permissions"; null tells PermissionService not to cache it.
            if (!response.IsSuccessStatusCode)
            {
                // Сервис пермишенов недоступен либо ответил ошибкой — деградируем: считаем,
                // что у пользователя нет ни одного пермишена (доступ к операциям с ними закрыт).
                Console.WriteLine(
                    $"[Permissions] Сервис вернул {(int)response.StatusCode} ({response.StatusCode}) на GET {requestUri} " +
                    $"для пользователя {userId}. Считаем, что пермишенов нет.");
                return null;
            }

            // A JSON literal null deserializes to null rather than throwing, which is why the null
            // check below is needed.
            var permissions = await response.Content.ReadFromJsonAsync<HashSet<string>>();
            if (permissions == null)
            {
                Console.WriteLine(
                    $"[Permissions] Сервис вернул пустое тело на GET {requestUri} для пользователя {userId}. " +
                    $"Считаем, что пермишенов нет.");
                return null;
            }

            Console.WriteLine($"[Permissions] С сервиса получено {permissions.Count} пермишен(ов) для пользователя {userId}.");
            return permissions;
        }
        // Транспортные ошибки: нет сети, неверный адрес, отказ в соединении.
        catch (HttpRequestException ex)
        {
            Console.WriteLine($"[Permissions] Сервис недоступен (GET {requestUri}, пользователь {userId}): {ex.Message}. " +
                              $"Считаем, что пермишенов нет.");
            return null;
        }
        // Таймаут HttpClient'а (CancellationToken, задействованный таймаутом клиента).
        catch (TaskCanceledException ex)
        {
            Console.WriteLine($"[Permissions] Таймаут запроса к сервису (GET {requestUri}, пользователь {userId}): {ex.Message}. " +
                              $"Считаем, что пермишенов нет.");
            return null;
        }
        // Некорректный JSON в теле ответа.
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            Console.WriteLine($"[Permissions] Не удалось разобрать ответ сервиса (GET {requestUri}, пользователь {userId}): {ex.Message}. " +
                              $"Считаем, что пермишенов нет.");
            return null;
        }
    }

    /// <summary>
    /// Запрашивает полную выборку пермишенов всех пользователей разом (один запрос к микросервису
    /// вместо обращения по одному за пользователем). Используется прогревом кеша.
    ///
    /// Явная договорённость с провайдером: при любой проблемной ситуации (недоступен, ошибка в ответе,
    /// пустой ответ, таймаут, невалидный JSON) метод возвращает пустой словарь. Это осознанное и
    /// устраивающее нас решение — кеш тогда просто наполнится лениво по запросам, как и до этой фичи.
    /// </summary>
    public async Task<Dictionary<Guid, HashSet<string>>> GetAllUserPermissions(CancellationToken cancellationToken = default)
    {
        // Used as-is, without a user id, relative to BaseAddress.
        var requestUri = _endpoints.AllPermissions;

        try
        {
            // Cancellation from the host's startup token lands in the TaskCanceledException
            // handler and yields an empty dictionary rather than aborting startup.
            using var response = await _httpClient.GetAsync(requestUri, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine(
                    $"[Permissions] Прогрев кеша: сервис вернул {(int)response.StatusCode} ({response.StatusCode}) " +
                    $"на GET {requestUri}. Кеш наполнится лениво по запросам.");
                return new Dictionary<Guid, HashSet<string>>();
            }

            // Keys must be GUID strings; a malformed key makes the whole body fail as
            // JsonException, so one bad entry discards all users.
            var permissions = await response.Content.ReadFromJsonAsync<Dictionary<Guid, HashSet<string>>>(cancellationToken);
            if (permissions == null)
            {
                Console.WriteLine(
                    $"[Permissions] Прогрев кеша: сервис вернул пустое тело на GET {requestUri}. " +
                    $"Кеш наполнится лениво по запросам.");
                return new Dictionary<Guid, HashSet<string>>();
            }

            Console.WriteLine($"[Permissions] Прогрев кеша: с сервиса загружены пермишены {permissions.Count} пользователя(ей).");
            return permissions;
        }
        // Транспортные ошибки: нет сети, неверный адрес, отказ в соединении.
        catch (HttpRequestException ex)
        {
            Console.WriteLine($"[Permissions] Прогрев кеша: сервис недоступен (GET {requestUri}): {ex.Message}. " +
                              $"Кеш наполнится лениво по запросам.");
            return new Dictionary<Guid, HashSet<string>>();
        }
        // Таймаут HttpClient'а/CancellationToken.
        catch (TaskCanceledException ex)
        {
            Console.WriteLine($"[Permissions] Прогрев кеша: запрос отменён или истёк таймаут (GET {requestUri}): {ex.Message}. " +
                              $"Кеш наполнится лениво по запросам.");
            return new Dictionary<Guid, HashSet<string>>();
        }
        // Некорректный JSON в теле ответа.
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            Console.WriteLine($"[Permissions] Прогрев кеша: не удалось разобрать ответ сервиса (GET {requestUri}): {ex.Message}. " +
                              $"Кеш наполнится лениво по запросам.");
            return new Dictionary<Guid, HashSet<string>>();
        }
    }
}
