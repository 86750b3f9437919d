using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using AudioChat.App;
using AudioChat.Server;
using Microsoft.AspNetCore.Components.WebView.Maui;
using PuppeteerSharp;
using Xunit;

namespace AudioChat.App.Tests;

/// <summary>
/// Starts the server stand-in, then the program once, through its own entry point, as its users start it.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    /// <summary>
    /// Set before the program starts, so StartTests can check that the program merges these
    /// arguments with its own instead of replacing them.
    /// </summary>
    public const string ArgumentsBefore = "--enable-features=TestOnlyFeature --lang=ru";

    public IPage Page { get; private set; } = null!;

    public Uri ServerUrl { get; private set; } = null!;

    public Microsoft.Maui.Controls.Window Window => Microsoft.Maui.Controls.Application.Current!.Windows[0];

    public async Task InitializeAsync()
    {
        // A fresh config folder per run, so settings saved by an earlier run cannot leak in.
        var home = Directory.CreateTempSubdirectory("audiochat-tests").FullName;
        // The program reads these variables at start, so they must be set before its entry point
        // runs.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", ArgumentsBefore);

        // Port 0 lets the OS pick a free port. The real address is known only after StartAsync,
        // from server.Urls.
        var server = AudioChatServer.Build(new[] { "--Urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        await server.StartAsync();
        // The trailing slash matters: without it, relative paths such as "api/Groups" would
        // replace the last path segment instead of being appended.
        ServerUrl = new Uri(server.Urls.First() + "/");
        Environment.SetEnvironmentVariable("AUDIOCHAT_SERVER_URL", ServerUrl.ToString());

        var entry = typeof(MauiProgram).Assembly.EntryPoint!;
        // The entry point blocks while the app runs. A background thread keeps it from holding the
        // test process open.
        new Thread(() => entry.Invoke(null, new object[] { Array.Empty<string>() })) { IsBackground = true }.Start();

        var watch = Stopwatch.StartNew();
        IPage? page;
        // Polls every 100 ms, for up to 60 s, until the first window's ContentPage holds a
        // BlazorWebView whose Page is set.
        while ((page = ((Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page as Microsoft.Maui.Controls.ContentPage)?.Content as BlazorWebView)?.Page) is null)
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException("The program did not show its page.");
            await Task.Delay(100);
        }
        Page = page;
        // The program starts on the groups page.
        await WaitForPageAsync("groups");
    }

    /// <summary>Waits until the page script has loaded the named page.</summary>
    public Task WaitForPageAsync(string name) =>
        Page.WaitForFunctionAsync("name => document.documentElement.dataset.page === name", new WaitForFunctionOptions { Timeout = 30000 }, name);

    /// <summary>Opens a route of the app in its window and waits for its page script.</summary>
    public async Task OpenAsync(string route, string page)
    {
        // The BlazorWebView serves the app's pages from this host.
        await Page.GoToAsync("https://0.0.0.0/" + route);
        await WaitForPageAsync(page);
    }

    /// <summary>Fills the page's inputs by id and submits the form.</summary>
    public async Task SubmitAsync(string formId, params (string Id, string Value)[] fields)
    {
        // Only the given fields are overwritten; the others keep their values, which lets tests
        // resubmit after changing one field. Setting value fires no input events, and
        // requestSubmit still runs the form's validation and submit handlers.
        foreach (var (id, value) in fields)
            await Page.EvaluateFunctionAsync("(id, value) => document.getElementById(id).value = value", id, value);
        await Page.EvaluateFunctionAsync("id => document.getElementById(id).requestSubmit()", formId);
    }

    public Task<string> TextAsync(string selector) =>
        Page.EvaluateFunctionAsync<string>("s => document.querySelector(s)?.textContent ?? ''", selector);

    /// <summary>Waits until the element's text contains the given part.</summary>
    public Task WaitForTextAsync(string selector, string part) =>
        Page.WaitForFunctionAsync("(s, part) => (document.querySelector(s)?.textContent ?? '').includes(part)",
            new WaitForFunctionOptions { Timeout = 20000 }, selector, part);

    /// <summary>Another client of the server, signed in as a new (or the given) account.</summary>
    public async Task<(HttpClient Client, string NickName, int Id)> NewClientAsync(string? nickName = null, string password = "secret1")
    {
        // Eight hex characters of a Guid give each run a unique nick.
        nickName ??= "peer" + Guid.NewGuid().ToString("N")[..8];
        // Each client gets its own cookie container, so sessions of different clients never mix.
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new System.Net.CookieContainer() }) { BaseAddress = ServerUrl };
        var body = new { nickName, password };
        var response = await client.PostAsJsonAsync("api/Auth/register", body);
        // A Conflict means the nick already exists, so the client logs in with the same password
        // instead. This is how fixed accounts such as "admin" are reused.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            response = await client.PostAsJsonAsync("api/Auth/login", body);
        var user = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        return (client, nickName, user.GetProperty("id").GetInt32());
    }

    /// <summary>Signs the app in as a new account through its login page.</summary>
    public async Task<string> SignInAsync(string? nickName = null, string password = "secret1")
    {
        // The account is created through the API first, so the login page signs into an account
        // that already exists.
        nickName = (await NewClientAsync(nickName, password)).NickName;
        await OpenAsync("login", "login");
        await SubmitAsync("loginForm", ("nickName", nickName), ("password", password));
        await WaitForPageAsync("groups");
        await WaitForTextAsync("#auth-nav", nickName);
        return nickName;
    }

    public static async Task<int> CreateGroupAsync(HttpClient client, string? password = null)
    {
        var response = await client.PostAsJsonAsync("api/Groups", new { name = "Группа " + Guid.NewGuid().ToString("N")[..6], password });
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
    }

    /// <summary>Polls a list until an item is found.</summary>
    public static async Task<JsonElement> WaitForAsync(HttpClient client, string url, Func<JsonElement, bool> found)
    {
        // 50 tries, 200 ms apart: about 10 s plus request time.
        for (var i = 0; i < 50; i++)
        {
            var items = await client.GetFromJsonAsync<JsonElement>(url);
            foreach (var item in items.EnumerateArray())
                if (found(item)) return item;
            await Task.Delay(200);
        }
        throw new TimeoutException(url);
    }

    /// <summary>Waits until a condition on the native side holds.</summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        // Waits at most 100 × 100 ms. The final Assert checks the condition again, so a timeout
        // fails the test.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    public Task<bool> VisibleAsync(string id) =>
        Page.EvaluateFunctionAsync<bool>("id => document.getElementById(id).checkVisibility()", id);

    /// <summary>The app's user creates a group through its page and a second user joins it.</summary>
    public async Task<(int GroupId, HttpClient Peer, string PeerNick)> OwnGroupWithPeerAsync()
    {
        await SignInAsync();
        await OpenAsync("groups", "groups");
        await Page.ClickAsync("#createGroupBtn");
        await SubmitAsync("createGroupForm", ("groupName", "Своя " + Guid.NewGuid().ToString("N")[..6]));
        await WaitForPageAsync("group");
        // The URL ends in "group?id=N", so the part after "id=" is N.
        var groupId = int.Parse(Page.Url.Split("id=")[1]);
        var (peer, peerNick, _) = await NewClientAsync();
        (await peer.PostAsJsonAsync($"api/Groups/{groupId}/join", new { })).EnsureSuccessStatusCode();
        await WaitForTextAsync("#membersList", peerNick);
        return (groupId, peer, peerNick);
    }

    /// <summary>
    /// Calls a method of the 'AudioChat.App' assembly that the page can invoke. The args are spread
    /// as separate parameters.
    /// </summary>
    public Task<T> CallAsync<T>(string method, params object?[] args) =>
        Page.EvaluateFunctionAsync<T>("(method, args) => DotNet.invokeMethodAsync('AudioChat.App', method, ...args)", method, args);

    public Task DisposeAsync() => Page.Browser.CloseAsync();
}

/// <summary>
/// Every test class in the "App" collection shares the one running program. xUnit runs the tests of
/// one collection one after another.
/// </summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}
