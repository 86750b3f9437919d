using AudioChat.App.Services;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Logging;

namespace AudioChat.App;

public static class MauiProgram
{
    /// <summary>
    /// Адрес сервера по умолчанию; переменная AUDIOCHAT_SERVER_URL его заменяет.
    /// </summary>
    const string DefaultServerUrl = "http://localhost:5080/";

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();

        // ApiSession and UpdateService both resolve this client by name and rely on its BaseAddress.
        // ApiSession keeps the tokens itself, so the handler must not keep cookies of its own.
        var serverUrl = Environment.GetEnvironmentVariable("AUDIOCHAT_SERVER_URL") ?? DefaultServerUrl;
        builder.Services.AddHttpClient(ApiSession.HttpClientName, client => client.BaseAddress = new Uri(serverUrl))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { UseCookies = false });
        builder.Services.AddSingleton<ApiSession>();
        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddSingleton<IAudioBackgroundService, WinUI.AudioBackgroundService>();

#if DEBUG
        builder.Logging.AddDebug();
#endif

        return builder.Build();
    }
}
