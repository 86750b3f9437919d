using Microsoft.UI.Xaml;
using AudioChat.App.Services;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace AudioChat.App.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        SingleInstance.Start();
        // This must run before InitializeComponent and any WebView2 creation. The variable is read
        // when the WebView2 environment is created.
        ConfigureWebView2Arguments();
        this.InitializeComponent();
    }

    /// <summary>
    /// Настраивает окружение WebView2 до его инициализации: фоновые
    /// обработчики не должны замедляться при переключении окон, а AudioWorklet
    /// получает выделенный поток реального времени.
    /// </summary>
    private static void ConfigureWebView2Arguments()
    {
        // Arguments already set outside the app are kept and extended.
        var current = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? string.Empty;

        // AudioWorkletThreadRealtimePriority даёт аудио-потоку приоритет реального
        // времени; если --enable-features уже задан, список дополняется,
        // а не затирается.
        var features = current.Contains("--enable-features=")
            ? current.Replace("--enable-features=", "--enable-features=AudioWorkletThreadRealtimePriority,")
            : current + " --enable-features=AudioWorkletThreadRealtimePriority";

        // These flags stop timers and the renderer being slowed when the window is hidden or
        // covered. Trim drops the leading space when nothing was set before.
        var arguments = (features +
            " --disable-renderer-backgrounding" +
            " --disable-background-timer-throttling" +
            " --disable-backgrounding-occluded-windows").Trim();

        // This is set for the process only, so it affects WebView2 instances created afterwards
        // here.
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", arguments);
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
