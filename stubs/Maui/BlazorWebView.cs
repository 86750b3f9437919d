// Stand-in for MAUI's BlazorWebView (Microsoft.AspNetCore.Components.WebView.Maui), whose WinUI handler
// hosts WebView2. WebView2 is Chromium, so here the real WebViewManager from the served package drives
// Debian's Chromium through PuppeteerSharp: the app origin's requests are answered from wwwroot, and
// window.external.sendMessage/receiveMessage are bridged to the manager's messages, as WebView2 does.
// The microphone and the permission prompt stand in through Chromium's fake media flags.
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using PuppeteerSharp;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
}

public class BlazorWebView : Microsoft.Maui.Controls.View
{
    static readonly Uri AppOrigin = new("https://0.0.0.0/");

    /// <summary>
    /// Выполняется в каждом новом документе: мост window.external и запуск Blazor, как у WebView2.
    /// </summary>
    const string BridgeScript = """
        window.__blazorCallbacks = [];
        window.__blazorReceive = message => window.__blazorCallbacks.forEach(callback => callback(message));
        window.external = {
            sendMessage: message => window.__blazorSend(message),
            receiveMessage: callback => window.__blazorCallbacks.push(callback)
        };
        document.addEventListener('DOMContentLoaded', () => Blazor.start());
        """;

    ChromiumWebViewManager? _manager;

    public string? HostPage { get; set; }

    public string StartPath { get; set; } = "/";

    public List<RootComponent> RootComponents { get; } = new();

    /// <summary>The Chromium page that shows the app, once shown.</summary>
    internal IPage? Page { get; private set; }

    public Task<bool> TryDispatchAsync(Action<IServiceProvider> workItem) =>
        _manager?.TryDispatchAsync(workItem) ?? Task.FromResult(false);

    /// <summary>
    /// Starts Chromium with WebView2's extra arguments and loads the host page; <paramref name="closed"/>
    /// runs when the browser window goes away.
    /// </summary>
    internal async Task ShowAsync(IServiceProvider services, Action closed)
    {
        var arguments = (Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Concat(new[]
            {
                "--no-sandbox", "--use-fake-device-for-media-stream", "--use-fake-ui-for-media-stream",
                "--auto-accept-this-tab-capture", "--disable-background-networking", "--disable-component-update",
                "--disable-sync", "--no-first-run", "--test-type", "--window-size=1280,800",
            });
        // WebView2 keeps its profile (localStorage among it) in the user's data folder.
        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "AudioChat.App", "WebView");
        // WebView2 saves no passwords unless the app turns it on, and this app never does: Chromium's profile starts so too.
        var preferences = Path.Combine(profile, "Default", "Preferences");
        if (!File.Exists(preferences))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(preferences)!);
            File.WriteAllText(preferences, "{\"credentials_enable_service\":false,\"profile\":{\"password_manager_enabled\":false}}");
        }
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = "/usr/bin/chromium",
            Headless = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")),
            Args = arguments.ToArray(),
            IgnoredDefaultArgs = new[] { "--enable-automation" },
            DefaultViewport = null,
            UserDataDir = profile,
        });
        browser.Disconnected += (_, _) => closed();
        var page = (await browser.PagesAsync()).FirstOrDefault() ?? await browser.NewPageAsync();

        var hostPage = HostPage ?? "wwwroot/index.html";
        var contentRoot = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPage) ?? string.Empty);
        var manager = new ChromiumWebViewManager(page, services, new PhysicalFileProvider(contentRoot), Path.GetFileName(hostPage));

        await page.ExposeFunctionAsync("__blazorSend", (string message) =>
        {
            manager.Receive(page.Url, message);
            return true;
        });
        await page.EvaluateExpressionOnNewDocumentAsync(BridgeScript);
        await page.SetRequestInterceptionAsync(true);
        page.Request += async (_, e) =>
        {
            if (manager.TryServe(e.Request.Url, out var response))
                await e.Request.RespondAsync(response);
            else
                await e.Request.ContinueAsync();
        };

        foreach (var root in RootComponents)
            await manager.AddRootComponentAsync(root.ComponentType!, root.Selector!, ParameterView.Empty);
        _manager = manager;
        Page = page;
        manager.Navigate(StartPath);
    }

    sealed class ChromiumWebViewManager(IPage page, IServiceProvider services, IFileProvider files, string hostPage)
        : WebViewManager(services, Dispatcher.CreateDefault(), AppOrigin, files, new JSComponentConfigurationStore(), hostPage)
    {
        readonly object _sendLock = new();
        Task _sending = Task.CompletedTask;

        protected override void NavigateCore(Uri absoluteUri) => _ = page.GoToAsync(absoluteUri.ToString());

        /// <summary>Сообщения уходят в страницу строго по очереди.</summary>
        protected override void SendMessage(string message)
        {
            lock (_sendLock)
            {
                _sending = _sending.ContinueWith(async _ =>
                {
                    try { await page.EvaluateFunctionAsync("message => window.__blazorReceive(message)", message); }
                    catch (PuppeteerException) { } // документ сменился: его сообщения больше не нужны
                }).Unwrap();
            }
        }

        public void Receive(string url, string message) => MessageReceived(new Uri(url), message);

        /// <summary>
        /// Answers a request to the app origin from the content root; only paths without a file extension
        /// fall back to the host page.
        /// </summary>
        public bool TryServe(string url, out ResponseData response)
        {
            response = null!;
            if (!url.StartsWith(AppOrigin.ToString(), StringComparison.OrdinalIgnoreCase))
                return false;
            var fallback = !Path.HasExtension(new Uri(url).AbsolutePath);
            if (!TryGetResponseContent(url, fallback, out var status, out _, out var content, out var headers))
                status = 404;
            using var body = new MemoryStream();
            content?.CopyTo(body);
            response = new ResponseData
            {
                Status = (System.Net.HttpStatusCode)status,
                BodyData = body.ToArray(),
                Headers = headers?.ToDictionary(h => h.Key, h => (object)h.Value) ?? new(),
            };
            return true;
        }
    }
}

/// <summary>The BlazorWebView's service registration; the served WebView package does the work.</summary>
public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) =>
        services.AddBlazorWebView();
}
