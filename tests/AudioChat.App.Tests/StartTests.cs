/*
 * Checks how the app starts: where the empty path and unknown paths lead, the WebView2 browser
 * arguments in the environment, and passing an audiochat link from a second launch to the instance
 * already running.
 */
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
        await app.OpenAsync("", "groups");
        Assert.EndsWith("/groups", app.Page.Url);

        // An unknown path also ends on the groups page.
        await app.OpenAsync("no-such-page", "groups");
        Assert.EndsWith("/groups", app.Page.Url);
    }

    [Fact]
    public void WebView2ArgumentsSetBeforeStartAreExtended()
    {
        var arguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")!;
        // The trailing space shows that the app's own arguments follow the values that were set
        // before start.
        Assert.StartsWith("--enable-features=AudioWorkletThreadRealtimePriority,TestOnlyFeature --lang=ru ", arguments);
        Assert.Contains("--disable-renderer-backgrounding", arguments);
    }

    [Fact]
    public async Task LinkFromSecondStartOpensItsPageOnce()
    {
        await app.OpenAsync("groups", "groups");
        // A second launch of the same assembly with a link must hand the link on and exit with
        // code 0 within 30 seconds.
        var second = Process.Start("dotnet", new[] { typeof(MauiProgram).Assembly.Location, "audiochat://group?id=5" });
        Assert.True(second.WaitForExit(30000));
        Assert.Equal(0, second.ExitCode);

        await app.WaitForPageAsync("group");
        Assert.EndsWith("/group?id=5", app.Page.Url);
        // Once the page has opened, no pending link is left, so the link is not opened a second
        // time.
        Assert.Null(await app.CallAsync<string?>("TakePendingLink"));
    }
}
