using System.Diagnostics;
using AudioChat.App.Services;
using Xunit;

namespace AudioChat.App.Tests;

[Collection("App")]
public class StartTests(AppFixture app)
{
    [Fact]
    public async Task StartGoesToGroupsAndUnknownPathRendersHome()
    {
        Assert.EndsWith("/groups", app.Page.Url);

        await app.Page.EvaluateExpressionAsync("document.documentElement.dataset.page = ''; location.href = '/no-such-page'");
        await app.WaitForPageAsync("groups");
        Assert.EndsWith("/groups", app.Page.Url);
    }

    [Fact]
    public void WebView2ArgumentsSetBeforeStartAreExtended()
    {
        var arguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")!;
        Assert.StartsWith("--enable-features=AudioWorkletThreadRealtimePriority,TestOnlyFeature --lang=ru ", arguments);
        Assert.Contains("--disable-renderer-backgrounding", arguments);
    }

    [Fact]
    public async Task SetThemeFromPageColoursTheTitleBar()
    {
        var titleBar = ((Microsoft.UI.Xaml.Window)app.Window.Handler!.PlatformView!).AppWindow.TitleBar;

        await app.CallAsync<object>("SetTheme", "dark");
        Assert.Equal(Windows.UI.Color.FromArgb(255, 0xE7, 0xEC, 0xF6), titleBar.ButtonForegroundColor);
        Assert.Equal(Microsoft.Maui.Graphics.Color.FromArgb("#0E1525"), ((Microsoft.Maui.Controls.TitleBar)app.Window.TitleBar!).BackgroundColor);

        await app.CallAsync<object>("SetTheme", "light");
        Assert.Equal(Windows.UI.Color.FromArgb(255, 0x0D, 0x1A, 0x33), titleBar.ButtonForegroundColor);
    }

    [Fact]
    public async Task LinkFromSecondStartIsTakenOnce()
    {
        var second = Process.Start("dotnet", new[] { typeof(MauiProgram).Assembly.Location, "audiochat://group?id=5" });
        Assert.True(second.WaitForExit(30000));
        Assert.Equal(0, second.ExitCode);

        Assert.Equal("audiochat://group?id=5", await app.CallAsync<string?>("TakePendingLink"));
        Assert.Null(await app.CallAsync<string?>("TakePendingLink"));
    }
}
