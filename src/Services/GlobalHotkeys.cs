using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.JSInterop;

namespace AudioChat.App.Services;

/// <summary>
/// Глобальные клавиши рации и выключения микрофона: работают и когда окно не в фокусе.
/// Каждое нажатие и отпускание уходит в страницу как <c>AppPages.hotkey(kind, pressed)</c>.
/// </summary>
public static class GlobalHotkeys
{
    static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(20);

    static CancellationTokenSource? _watch;

    /// <summary>The watched virtual-key codes, or null when nothing is watched.</summary>
    public static (int Ptt, int Mute)? Keys { get; private set; }

    /// <summary>
    /// Starts watching the given keys, replacing any earlier pair. A code of 0 is not watched.
    /// </summary>
    public static void Set(int pttVk, int muteVk)
    {
        Stop();
        var watch = new CancellationTokenSource();
        _watch = watch;
        Keys = (pttVk, muteVk);
        // Key state is read from Win32; elsewhere the keys are only remembered.
        if (OperatingSystem.IsWindows())
            _ = WatchAsync(pttVk, muteVk, watch.Token);
    }

    public static void Stop()
    {
        Interlocked.Exchange(ref _watch, null)?.Cancel();
        Keys = null;
    }

    static async Task WatchAsync(int pttVk, int muteVk, CancellationToken token)
    {
        var keys = new[] { ("ptt", pttVk), ("mute", muteVk) };
        var wasDown = new bool[keys.Length];
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                for (var i = 0; i < keys.Length; i++)
                {
                    var (kind, vk) = keys[i];
                    if (vk == 0) continue;
                    // The high bit of GetAsyncKeyState is set while the key is down.
                    var down = (GetAsyncKeyState(vk) & 0x8000) != 0;
                    if (down == wasDown[i]) continue;
                    wasDown[i] = down;
                    await RaiseAsync(kind, down);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    static Task RaiseAsync(string kind, bool pressed)
    {
        var window = Application.Current?.Windows.FirstOrDefault();
        if (window?.Page is not ContentPage { Content: BlazorWebView webView })
            return Task.CompletedTask;
        return webView.TryDispatchAsync(services =>
            _ = services.GetRequiredService<IJSRuntime>().InvokeVoidAsync("AppPages.hotkey", kind, pressed).AsTask());
    }

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vKey);
}
