using System.Text.Json;
using AudioChat.App.Services;
using Xunit;

namespace AudioChat.App.Tests;

/// <summary>
/// The session rules, through the ApiSession that the program registers, against the server stand-in.
/// </summary>
[Collection("App")]
public class ApiSessionTests
{
    readonly ApiSession _session = IPlatformApplication.Current!.Services.GetRequiredService<ApiSession>();

    static string Credentials(string nickName, string password = "secret1") =>
        JsonSerializer.Serialize(new { nickName, password });

    static Task<string?> Stored(string key) => SecureStorage.Default.GetAsync(key);

    async Task<string> RegisterAsync()
    {
        var nickName = "user" + Guid.NewGuid().ToString("N")[..8];
        var response = await _session.SendAsync("POST", "api/Auth/register", Credentials(nickName));
        Assert.Equal(200, response.Status);
        return nickName;
    }

    async Task<string?> MeAsync()
    {
        var response = await _session.SendAsync("GET", "api/Auth/me", null);
        return response.Status == 200 ? JsonDocument.Parse(response.Body).RootElement.GetProperty("nickName").GetString() : null;
    }

    [Fact]
    public async Task SignInAndRegistrationStoreTokensThatLaterCallsSend()
    {
        var nickName = await RegisterAsync();
        var afterRegister = await Stored("auth_access_token");
        Assert.NotNull(afterRegister);
        Assert.Equal(nickName, await MeAsync());

        var login = await _session.SendAsync("POST", "api/Auth/login", Credentials(nickName));
        Assert.Equal(200, login.Status);
        Assert.NotEqual(afterRegister, login.AccessToken);
        Assert.Equal(login.AccessToken, await Stored("auth_access_token"));
        Assert.Equal(nickName, await Stored("auth_saved_nickname"));
        Assert.Equal(nickName, await MeAsync());

        var failed = await _session.SendAsync("POST", "api/Auth/login", Credentials(nickName, "wrong-password"));
        Assert.Equal(401, failed.Status);
        Assert.Equal(login.AccessToken, await Stored("auth_access_token"));
        Assert.Equal("secret1", await Stored("auth_saved_password"));
        Assert.Equal(nickName, await MeAsync());
    }

    [Fact]
    public async Task RefreshRenewsSignsInAgainOrAnswers401()
    {
        var nickName = await RegisterAsync();
        await _session.SendAsync("POST", "api/Auth/login", Credentials(nickName));
        var before = await Stored("auth_access_token");

        var renewed = await _session.SendAsync("POST", "api/Auth/refresh", null);
        Assert.Equal(200, renewed.Status);
        Assert.NotEqual(before, renewed.AccessToken);
        Assert.Equal(nickName, await MeAsync());

        // A refresh token the server no longer knows: the saved nick and password sign in again.
        await SecureStorage.Default.SetAsync("auth_refresh_token", "expired");
        var autoLogin = await _session.SendAsync("POST", "api/Auth/refresh", null);
        Assert.Equal(200, autoLogin.Status);
        Assert.NotEqual(renewed.AccessToken, autoLogin.AccessToken);
        Assert.Equal(nickName, await MeAsync());

        SecureStorage.Default.Remove("auth_saved_password");
        await SecureStorage.Default.SetAsync("auth_refresh_token", "expired");
        var refused = await _session.SendAsync("POST", "api/Auth/refresh", null);
        Assert.Equal(401, refused.Status);
        Assert.Null(await Stored("auth_access_token"));
        Assert.Null(await Stored("auth_refresh_token"));
        Assert.Null(await MeAsync());
    }

    [Fact]
    public async Task GuestRegistrationAndLogoutDropSavedCredentials()
    {
        var nickName = await RegisterAsync();
        await _session.SendAsync("POST", "api/Auth/login", Credentials(nickName));
        var guest = await _session.SendAsync("POST", "api/Auth/guest", null);
        Assert.Equal(200, guest.Status);
        Assert.Null(await Stored("auth_saved_nickname"));
        Assert.StartsWith("Гость-", await MeAsync());

        // A new account registered over a saved one: auto-login must not bring the old one back.
        await _session.SendAsync("POST", "api/Auth/login", Credentials(nickName));
        await RegisterAsync();
        Assert.Null(await Stored("auth_saved_nickname"));
        await SecureStorage.Default.SetAsync("auth_refresh_token", "expired");
        Assert.Equal(401, (await _session.SendAsync("POST", "api/Auth/refresh", null)).Status);

        await _session.SendAsync("POST", "api/Auth/login", Credentials(nickName));
        await _session.SendAsync("POST", "api/Auth/logout", null);
        Assert.Null(await Stored("auth_saved_password"));
        Assert.Null(await Stored("auth_access_token"));
        var refresh = await _session.SendAsync("POST", "api/Auth/refresh", null);
        Assert.Equal(401, refresh.Status);
        Assert.Null(await MeAsync());
    }

    [Fact]
    public async Task UrlOutsideTheServerIsRefused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => _session.SendAsync("GET", "http://example.org/api/Auth/me", null));
    }
}
