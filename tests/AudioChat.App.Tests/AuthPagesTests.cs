using System.Net.Http.Json;
using Xunit;

namespace AudioChat.App.Tests;

/// <summary>Sign-in, registration, guest entry, logout, theme and the admin page, driven in the app's window.</summary>
[Collection("App")]
public class AuthPagesTests(AppFixture app)
{
    [Fact]
    public async Task RegistrationChecksTheConfirmationBeforeSending()
    {
        var nickName = "new" + Guid.NewGuid().ToString("N")[..8];
        await app.OpenAsync("register", "register");
        // Mismatched confirmation must show an error and send nothing. The 401 on login proves no
        // account was created.
        await app.SubmitAsync("registerForm", ("nickName", nickName), ("password", "secret1"), ("confirmPassword", "secret2"));
        await app.WaitForTextAsync("#confirmPasswordError", "Пароли не совпадают");
        var (client, _, _) = await app.NewClientAsync();
        var login = await client.PostAsJsonAsync("api/Auth/login", new { nickName, password = "secret1" });
        Assert.Equal(401, (int)login.StatusCode);

        // Only the confirmation changes; the nick and password keep their values.
        await app.SubmitAsync("registerForm", ("confirmPassword", "secret1"));
        await app.WaitForPageAsync("groups");
        await app.WaitForTextAsync("#auth-nav", nickName);

        await app.OpenAsync("register", "register");
        // Registering the same nick again must report it as taken.
        await app.SubmitAsync("registerForm", ("nickName", nickName), ("password", "secret1"), ("confirmPassword", "secret1"));
        await app.WaitForTextAsync("#nickNameError", "занят");
    }

    [Fact]
    public async Task SignInShowsAWrongPasswordAndThenSignsIn()
    {
        var (_, nickName, _) = await app.NewClientAsync();
        await app.OpenAsync("login", "login");
        await app.SubmitAsync("loginForm", ("nickName", nickName), ("password", "wrong-password"));
        await app.WaitForTextAsync("#passwordError", "Неверный");

        // The nick stays filled in; only the password is corrected.
        await app.SubmitAsync("loginForm", ("password", "secret1"));
        await app.WaitForPageAsync("groups");
        await app.WaitForTextAsync("#auth-nav", nickName);
    }

    [Fact]
    public async Task GuestEntryLandsOnGroupsSignedIn()
    {
        await app.OpenAsync("login", "login");
        await app.Page.ClickAsync("#guestLoginBtn");
        await app.WaitForPageAsync("groups");
        await app.WaitForTextAsync("#auth-nav", "Гость-");
    }

    [Fact]
    public async Task StaleAccessTokenIsRefreshedAndTheCallRetried()
    {
        var nickName = await app.SignInAsync();
        // An invalid stored token. The app must refresh it and retry, so the nav still shows the
        // nick and the stored token gets replaced.
        await SecureStorage.Default.SetAsync("auth_access_token", "stale");
        await app.OpenAsync("groups", "groups");
        await app.WaitForTextAsync("#auth-nav", nickName);
        Assert.NotEqual("stale", await SecureStorage.Default.GetAsync("auth_access_token"));
    }

    [Fact]
    public async Task LogoutEndsTheSession()
    {
        await app.SignInAsync();
        await app.Page.ClickAsync("#logoutBtn");
        await app.WaitForPageAsync("login");
        await app.OpenAsync("groups", "groups");
        // When signed out, the nav shows only the sign-in link.
        Assert.Equal("Вход", (await app.TextAsync("#auth-nav")).Trim());
        await app.WaitForTextAsync("#myGroupsList", "Войдите");
        Assert.Null(await SecureStorage.Default.GetAsync("auth_access_token"));
    }

    [Fact]
    public async Task ThemeToggleSwitchesPageAndTitleBar()
    {
        await app.OpenAsync("groups", "groups");
        var titleBar = ((Microsoft.UI.Xaml.Window)app.Window.Handler!.PlatformView!).AppWindow.TitleBar;
        var before = await app.Page.EvaluateExpressionAsync<string>("document.documentElement.dataset.theme");

        await app.Page.ClickAsync("#themeToggle");
        var after = await app.Page.EvaluateExpressionAsync<string>("document.documentElement.dataset.theme");
        Assert.NotEqual(before, after);
        // The expected caption-button colour for each theme.
        var foreground = after == "dark" ? Windows.UI.Color.FromArgb(255, 0xE7, 0xEC, 0xF6) : Windows.UI.Color.FromArgb(255, 0x0D, 0x1A, 0x33);
        // The native title bar updates after the click, so this polls.
        await AppFixture.WaitUntil(() => titleBar.ButtonForegroundColor == foreground);
        Assert.Equal(after == "dark" ? "#0E1525" : "#F5F8FD", ((Microsoft.Maui.Controls.TitleBar)app.Window.TitleBar!).BackgroundColor.ToHex());

        // Reopening the page checks that the chosen theme persists.
        await app.OpenAsync("groups", "groups");
        Assert.Equal(after, await app.Page.EvaluateExpressionAsync<string>("document.documentElement.dataset.theme"));
    }

    [Fact]
    public async Task AdminSeesConnectionsAndOthersAreDenied()
    {
        await app.SignInAsync();
        await app.OpenAsync("admin", "admin");
        Assert.True(await app.VisibleAsync("access-denied"));
        Assert.False(await app.VisibleAsync("admin-content"));

        // The admin account is shared across runs; NewClientAsync logs it in when registration
        // conflicts.
        await app.SignInAsync("admin", "admin-password");
        await app.OpenAsync("admin", "admin");
        var (admin, _, _) = await app.NewClientAsync("admin", "admin-password");
        var shownAt = await app.TextAsync("#last-update");
        await app.NewClientAsync();
        // The next refresh (every 10 s) shows the server's count, which now includes the new client.
        await app.Page.WaitForFunctionAsync("t => document.getElementById('last-update').textContent !== t",
            new PuppeteerSharp.WaitForFunctionOptions { Timeout = 15000 }, shownAt);
        // Compares with the server's count read after the page refreshed.
        var stats = await admin.GetFromJsonAsync<System.Text.Json.JsonElement>("api/Admin/stats");
        Assert.Equal(stats.GetProperty("totalConnections").GetInt32().ToString(), await app.TextAsync("#total-connections"));
    }
}
