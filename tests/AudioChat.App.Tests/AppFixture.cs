using System.Diagnostics;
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
    public const string ArgumentsBefore = "--enable-features=TestOnlyFeature --lang=ru";

    public IPage Page { get; private set; } = null!;

    public Uri ServerUrl { get; private set; } = null!;

    public Microsoft.Maui.Controls.Window Window => Microsoft.Maui.Controls.Application.Current!.Windows[0];

    public async Task InitializeAsync()
    {
        var home = Directory.CreateTempSubdirectory("audiochat-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", ArgumentsBefore);

        var server = AudioChatServer.Build(new[] { "--Urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        await server.StartAsync();
        ServerUrl = new Uri(server.Urls.First() + "/");
        Environment.SetEnvironmentVariable("AUDIOCHAT_SERVER_URL", ServerUrl.ToString());

        var entry = typeof(MauiProgram).Assembly.EntryPoint!;
        new Thread(() => entry.Invoke(null, new object[] { Array.Empty<string>() })) { IsBackground = true }.Start();

        var watch = Stopwatch.StartNew();
        IPage? page;
        while ((page = ((Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page as Microsoft.Maui.Controls.ContentPage)?.Content as BlazorWebView)?.Page) is null)
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException("The program did not show its page.");
            await Task.Delay(100);
        }
        Page = page;
        await WaitForPageAsync("groups");
    }

    /// <summary>Waits until the page script has loaded the named page.</summary>
    public Task WaitForPageAsync(string name) =>
        Page.WaitForFunctionAsync("name => document.documentElement.dataset.page === name", new WaitForFunctionOptions { Timeout = 30000 }, name);

    public Task<T> CallAsync<T>(string method, params object?[] args) =>
        Page.EvaluateFunctionAsync<T>("(method, args) => DotNet.invokeMethodAsync('AudioChat.App', method, ...args)", method, args);

    public Task DisposeAsync() => Task.CompletedTask;
}

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}
