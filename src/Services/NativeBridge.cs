/*
 * Exposes static entry points that the page's JavaScript calls into native code. Each call
 * resolves services from the running application's container and forwards to them. API calls go to
 * ApiSession and update checks go to UpdateService. Theme changes and microphone permission
 * requests are marshalled to the main thread. Audio lifecycle calls start, update and stop the
 * background audio service. A static flag records whether that service was started, so mute
 * updates and stops reach it only after AudioConnected.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace AudioChat.App.Services;

/// <summary>
/// Методы C#, которые JS страницы в Blazor WebView вызывает через
/// <c>DotNet.invokeMethodAsync</c>.
/// </summary>
public static class NativeBridge
{
    private static bool _audioServiceRunning;

    static T GetService<T>() where T : notnull =>
        IPlatformApplication.Current!.Services.GetRequiredService<T>();

    [JSInvokable]
    public static Task<ApiResponse> ApiRequest(string method, string url, string body) =>
        GetService<ApiSession>().SendAsync(method, url, body);

    [JSInvokable]
    public static Task SetTheme(string theme)
    {
        // Any value other than exactly "dark", including "Dark", applies the light chrome.
        var dark = theme == "dark";
        return MainThread.InvokeOnMainThreadAsync(() => WindowChrome.Apply(dark));
    }

    [JSInvokable]
    public static string? TakePendingLink() => DeepLinks.Take();

    [JSInvokable]
    public static Task<UpdateInfo?> CheckForUpdate() => GetService<UpdateService>().CheckAsync();

    [JSInvokable]
    public static Task<UpdateResult> InstallUpdate() => GetService<UpdateService>().InstallAsync();

    [JSInvokable]
    public static int GetUpdateProgress() => GetService<UpdateService>().DownloadPercent;

    [JSInvokable]
    public static Task<bool> RequestMicrophonePermission()
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var service = GetService<IAudioBackgroundService>();
            return await service.RequestMicrophonePermissionAsync();
        });
    }

    [JSInvokable]
    public static Task<bool> RequestCameraPermission()
    {
        // Returns true without asking the platform for camera access.
        return Task.FromResult(true);
    }

    /// <summary>
    /// Задаёт клавиши push-to-talk и выключения микрофона (виртуальные коды клавиш).
    /// </summary>
    [JSInvokable]
    public static bool SetHotkeys(int pttVk, int muteVk)
    {
        // Always reports true; the result does not reflect what GlobalHotkeys.Set does with the
        // codes.
        GlobalHotkeys.Set(pttVk, muteVk);
        return true;
    }

    [JSInvokable]
    public static void AudioConnected(string channelName, bool isMuted)
    {
        // Фоновый сервис поддерживает аудио при свёрнутом приложении
        var service = GetService<IAudioBackgroundService>();
        service.StartService(channelName, isMuted);
        _audioServiceRunning = true;
    }

    [JSInvokable]
    public static void AudioMuteChanged(bool isMuted)
    {
        if (_audioServiceRunning)
        {
            var service = GetService<IAudioBackgroundService>();
            service.UpdateMuteState(isMuted);
        }
    }

    [JSInvokable]
    public static void AudioDisconnected()
    {
        // Hotkeys are stopped even when the background service was never started.
        GlobalHotkeys.Stop();
        if (_audioServiceRunning)
        {
            // The flag is cleared before StopService, so a repeated disconnect does not stop the
            // service a second time.
            _audioServiceRunning = false;
            var service = GetService<IAudioBackgroundService>();
            service.StopService();
        }
    }

    /// <summary>
    /// Страница перезагрузилась: прежнее аудио-подключение потеряно, поэтому
    /// горячие клавиши и фоновый сервис останавливаются.
    /// </summary>
    [JSInvokable]
    public static void PageLoaded() => AudioDisconnected();
}
