/*
 * Sends the page's REST calls through a named HttpClient and keeps the session tokens in
 * SecureStorage between calls. SendAsync is the single entry point: it limits URLs to the client's
 * base address, hands refresh calls to RefreshAsync, attaches stored tokens to ordinary calls, and
 * after login, register, guest or logout updates the stored tokens and saved credentials. Tokens
 * arrive only through Set-Cookie headers. They are sent back both as a Bearer header and as a
 * Cookie header. RefreshAsync runs under a one-slot semaphore. When the refresh token is missing
 * or rejected, it logs in again with saved credentials. Returned results are flattened into
 * ApiResponse, which carries the stored access token when one exists.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AudioChat.App.Services;

/// <summary>
/// Status is the numeric HTTP code. AccessToken is the token held in storage when the response is
/// built, not a value parsed from Body.
/// </summary>
public record ApiResponse(int Status, string ContentType, string Body, string? AccessToken);

/// <summary>
/// REST-клиент с авторизацией на токенах. access_token и refresh_token приходят
/// в Set-Cookie ответов, хранятся в SecureStorage и подкладываются в каждый запрос.
/// Когда refresh-токен протух, сессия восстанавливается по сохранённому
/// логину/паролю (auto-login).
/// </summary>
public class ApiSession(IHttpClientFactory httpClientFactory, ILogger<ApiSession> logger)
{
    /// <summary>
    /// Name under which the HttpClient is requested from the factory; its BaseAddress bounds every
    /// URL that SendAsync accepts.
    /// </summary>
    public const string HttpClientName = "api";

    /// <summary>
    /// SecureStorage keys. The two token keys are cleared together by ClearTokens, and the two
    /// saved-credential keys are always removed as a pair.
    /// </summary>
    const string AccessTokenKey = "auth_access_token";
    const string RefreshTokenKey = "auth_refresh_token";
    const string SavedNickNameKey = "auth_saved_nickname";
    const string SavedPasswordKey = "auth_saved_password";

    /// <summary>
    /// Lets only one refresh or auto-login run at a time. A caller arriving during a refresh waits,
    /// then runs its own refresh with whatever tokens the first one stored.
    /// </summary>
    readonly SemaphoreSlim _refreshLock = new(1, 1);

    public async Task<ApiResponse> SendAsync(string method, string url, string? body)
    {
        var client = httpClientFactory.CreateClient(HttpClientName);
        // A relative url such as "api/Auth/login" is resolved against BaseAddress; a url that
        // starts with a scheme replaces the base entirely.
        var absoluteUri = new Uri(client.BaseAddress!, url);
        // Абсолютный url обходит BaseAddress; такой запрос ушёл бы наружу.
        if (!client.BaseAddress!.IsBaseOf(absoluteUri))
            throw new InvalidOperationException($"Запрос к постороннему адресу запрещён: {absoluteUri.Host}");

        // Refresh calls ignore the caller's method and body, because RefreshAsync builds its own
        // request.
        if (IsAuthEndpoint(absoluteUri, "refresh"))
            return await RefreshAsync(client);

        var isLogin = IsAuthEndpoint(absoluteUri, "login");
        var isRegister = IsAuthEndpoint(absoluteUri, "register");
        var isGuest = IsAuthEndpoint(absoluteUri, "guest");

        using var request = new HttpRequestMessage(new HttpMethod(method), absoluteUri);
        if (body != null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        // При входе, регистрации и гостевом входе старые токены не подкладываются,
        // чтобы новая сессия не смешивалась с прежней.
        if (!isLogin && !isRegister && !isGuest)
            await AttachTokensAsync(request);

        // Network exceptions are not caught here and reach the caller; only storage and
        // credential-parsing errors are swallowed in this class.
        using var response = await client.SendAsync(request);

        if (isLogin || isRegister || isGuest)
        {
            // On a failed login, register or guest call, stored tokens and credentials are left
            // untouched, and the response still reports the access token stored before.
            if (response.IsSuccessStatusCode)
            {
                // Tokens are stored first, so ToApiResponseAsync below returns the new access
                // token.
                await StoreTokensFromCookiesAsync(response);
                // Сохраняем логин/пароль для auto-login только после успешного входа
                if (isLogin)
                    await SaveCredentialsAsync(body);
                // Гость и новая регистрация сбрасывают сохранённые учётные данные, чтобы auto-login не поднимал прежнюю сессию
                else
                {
                    Remove(SavedNickNameKey);
                    Remove(SavedPasswordKey);
                }
            }
        }
        else if (IsAuthEndpoint(absoluteUri, "logout"))
        {
            // Сброс независимо от ответа сервера
            ClearTokens();
            Remove(SavedNickNameKey);
            Remove(SavedPasswordKey);
        }

        return await ToApiResponseAsync(response);
    }

    /// <summary>
    /// The order is refresh token, then auto-login, then a synthetic 401. For example, a refresh
    /// that answers 500 returns that 500 without trying saved credentials, while a refresh that
    /// answers 401 goes on to auto-login.
    /// </summary>
    async Task<ApiResponse> RefreshAsync(HttpClient client)
    {
        await _refreshLock.WaitAsync();
        try
        {
            // Сначала пробуем refresh-токен
            if (!string.IsNullOrEmpty(await GetAsync(RefreshTokenKey)))
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "api/Auth/refresh");
                await AttachTokensAsync(request);

                using var response = await client.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    await StoreTokensFromCookiesAsync(response);
                    return await ToApiResponseAsync(response);
                }

                logger.LogWarning("Token refresh failed: {Status}", response.StatusCode);
                // Ошибки, кроме 401/403, возвращаются как есть
                if (response.StatusCode is not (System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden))
                    return await ToApiResponseAsync(response);
            }

            // Токенов нет или refresh-токен протух – пробуем сохранённые логин/пароль
            if (await TryAutoLoginAsync(client))
            {
                // The auto-login response body is discarded; the caller gets a synthetic 200 with
                // an empty JSON object and the freshly stored access token.
                var accessToken = await GetAsync(AccessTokenKey);
                return new ApiResponse(200, "application/json", "{}", accessToken);
            }

            // Reached with no refresh token and no usable credentials, or after a 401/403 refresh
            // and a failed auto-login. Tokens are cleared, but saved credentials stay unless
            // auto-login got a 401.
            ClearTokens();
            return new ApiResponse(401, "application/json", "{\"error\":\"Refresh token not found\"}", null);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Заходит под сохранённым логином и паролем.
    /// </summary>
    async Task<bool> TryAutoLoginAsync(HttpClient client)
    {
        var nickName = await GetAsync(SavedNickNameKey);
        var password = await GetAsync(SavedPasswordKey);
        if (string.IsNullOrEmpty(nickName) || string.IsNullOrEmpty(password))
            return false;

        // The anonymous type's property names become the JSON keys nickName and password, the same
        // names SaveCredentialsAsync reads from a manual login body.
        var content = JsonSerializer.Serialize(new { nickName, password });
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/Auth/login")
        {
            Content = new StringContent(content, Encoding.UTF8, "application/json")
        };

        using var response = await client.SendAsync(request);

        if (response.IsSuccessStatusCode)
        {
            await StoreTokensFromCookiesAsync(response);
            logger.LogInformation("Auto-login successful for user: {NickName}", nickName);
            return true;
        }

        // Учётные данные отвергнуты сервером – забываем их
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            Remove(SavedNickNameKey);
            Remove(SavedPasswordKey);
        }

        // Other failures, such as 500, keep the saved credentials so that a later refresh can try
        // again.
        logger.LogWarning("Auto-login failed: {Status}", response.StatusCode);
        return false;
    }

    async Task<ApiResponse> ToApiResponseAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // The full header value is kept, parameters included, e.g. "application/json;
        // charset=utf-8".
        var contentType = response.Content.Headers.ContentType?.ToString();
        // Read after any Set-Cookie handling, so the value is the latest stored token.
        var accessToken = await GetAsync(AccessTokenKey);

        return new ApiResponse((int)response.StatusCode, contentType!, body, accessToken);
    }

    /// <summary>
    /// Matches the path suffix case-insensitively and ignores the query string:
    /// "/API/auth/Login?x=1" matches "login", while a path ending in "/api/Auth/loginX" does not.
    /// </summary>
    static bool IsAuthEndpoint(Uri uri, string action) =>
        uri.AbsolutePath.EndsWith("/api/Auth/" + action, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// access_token уходит в Authorization и в cookie-заголовок, refresh_token – в cookie-заголовок;
    /// оба берутся из SecureStorage.
    /// </summary>
    async Task AttachTokensAsync(HttpRequestMessage request)
    {
        var accessToken = await GetAsync(AccessTokenKey);
        var refreshToken = await GetAsync(RefreshTokenKey);

        // With access "a" and refresh "r" the header becomes "access_token=a; refresh_token=r";
        // with neither token, no Cookie header is added.
        var cookies = new List<string>();
        if (!string.IsNullOrEmpty(accessToken))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            cookies.Add("access_token=" + accessToken);
        }
        if (!string.IsNullOrEmpty(refreshToken))
            cookies.Add("refresh_token=" + refreshToken);

        if (cookies.Count > 0)
            request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", cookies));
    }

    async Task StoreTokensFromCookiesAsync(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Set-Cookie", out var cookies))
            return;

        foreach (var setCookie in cookies)
        {
            // Only the name=value part before the first ';' is used, and splitting on the first
            // '=' keeps padded values: "access_token=ab==; Path=/; HttpOnly" yields
            // ["access_token", "ab=="].
            var pair = setCookie.Split(';', 2)[0].Split('=', 2, StringSplitOptions.TrimEntries);
            // Entries without '=' are skipped, and cookies with other names fall through both
            // checks below.
            if (pair.Length != 2)
                continue;

            if (string.Equals(pair[0], "access_token", StringComparison.OrdinalIgnoreCase))
                await SetAsync(AccessTokenKey, pair[1]);
            else if (string.Equals(pair[0], "refresh_token", StringComparison.OrdinalIgnoreCase))
                await SetAsync(RefreshTokenKey, pair[1]);
        }
    }

    /// <summary>
    /// Property names must match exactly. Invalid JSON or a missing property throws, is caught and
    /// only logged, so the login still succeeds but without auto-login data.
    /// </summary>
    async Task SaveCredentialsAsync(string? loginRequestBody)
    {
        if (string.IsNullOrEmpty(loginRequestBody))
            return;

        try
        {
            using var doc = JsonDocument.Parse(loginRequestBody);
            var nickName = doc.RootElement.GetProperty("nickName").GetString();
            var password = doc.RootElement.GetProperty("password").GetString();

            // Empty values are not saved, so any earlier saved pair remains.
            if (!string.IsNullOrEmpty(nickName) && !string.IsNullOrEmpty(password))
            {
                await SetAsync(SavedNickNameKey, nickName);
                await SetAsync(SavedPasswordKey, password);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not save credentials for auto-login");
        }
    }

    void ClearTokens()
    {
        Remove(AccessTokenKey);
        Remove(RefreshTokenKey);
    }

    /// <summary>
    /// A read failure yields null, which callers treat the same as a missing token or credential.
    /// </summary>
    async Task<string?> GetAsync(string key)
    {
        try
        {
            return await SecureStorage.Default.GetAsync(key);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "SecureStorage read failed: {Key}", key);
            return null;
        }
    }

    /// <summary>
    /// Write failures are logged and dropped, so the session continues with the previous stored
    /// value or none.
    /// </summary>
    async Task SetAsync(string key, string value)
    {
        try
        {
            await SecureStorage.Default.SetAsync(key, value);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "SecureStorage write failed: {Key}", key);
        }
    }

    /// <summary>
    /// A failure is logged rather than thrown, so removing one key of a pair does not prevent
    /// removing the other.
    /// </summary>
    void Remove(string key)
    {
        try
        {
            SecureStorage.Default.Remove(key);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "SecureStorage remove failed: {Key}", key);
        }
    }
}
