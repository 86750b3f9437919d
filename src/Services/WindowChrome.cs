/*
 * Keeps the window title bar's colours in step with a light or dark theme. CreateTitleBar builds a
 * MAUI title bar in the theme's colours, and Apply later recolours the first window's MAUI title
 * bar and, on Windows, its native caption buttons, converting each colour through ToWindows.
 */
using Microsoft.Maui.Graphics;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using MauiTitleBar = Microsoft.Maui.Controls.TitleBar;
using Win = Microsoft.UI.Xaml.Window;
using WinUI = Microsoft.UI.Xaml;

namespace AudioChat.App.Services;

public static class WindowChrome
{
    /// <summary>
    /// Each theme uses three colours: background, text, and a shared hover and pressed fill for the
    /// caption buttons.
    /// </summary>
    static readonly Color LightBackground = Color.FromArgb("#F5F8FD");
    static readonly Color LightForeground = Color.FromArgb("#0D1A33");
    static readonly Color LightHover = Color.FromArgb("#EAF0FA");
    static readonly Color DarkBackground = Color.FromArgb("#0E1525");
    static readonly Color DarkForeground = Color.FromArgb("#E7ECF6");
    static readonly Color DarkHover = Color.FromArgb("#24314C");

    public static MauiTitleBar CreateTitleBar(bool dark) => new()
    {
        Title = string.Empty,
        HeightRequest = 32,
        BackgroundColor = dark ? DarkBackground : LightBackground,
        ForegroundColor = dark ? DarkForeground : LightForeground,
    };

    public static void Apply(bool dark)
    {
        // Only the first window is themed; if no window exists yet, nothing changes.
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        if (window is null) return;

        var background = dark ? DarkBackground : LightBackground;
        var foreground = dark ? DarkForeground : LightForeground;

        if (window.TitleBar is MauiTitleBar titleBar)
        {
            titleBar.BackgroundColor = background;
            titleBar.ForegroundColor = foreground;
        }

        // The caption buttons can only be reached once a handler has made a WinUI window;
        // otherwise only the MAUI title bar is recoloured.
        if (window.Handler?.PlatformView is not Win nativeWindow) return;
        var appWindow = nativeWindow.AppWindow;
        var title = appWindow.TitleBar;

        var transparent = Microsoft.UI.Colors.Transparent;
        // Buttons at rest and in an unfocused window have no fill of their own; only hover and
        // press use the hover colour.
        title.ButtonBackgroundColor = transparent;
        title.ButtonInactiveBackgroundColor = transparent;
        title.ButtonForegroundColor = ToWindows(foreground);
        // An unfocused window dims the button glyphs to 45% opacity, an alpha of roughly 115 out
        // of 255.
        title.ButtonInactiveForegroundColor = ToWindows(foreground.WithAlpha(0.45f));
        title.ButtonHoverBackgroundColor = ToWindows(dark ? DarkHover : LightHover);
        title.ButtonHoverForegroundColor = ToWindows(foreground);
        title.ButtonPressedBackgroundColor = ToWindows(dark ? DarkHover : LightHover);
        title.ButtonPressedForegroundColor = ToWindows(foreground);
    }

    static Windows.UI.Color ToWindows(Color color)
    {
        // The components come out as bytes in RGBA order, but the Windows factory takes alpha
        // first, so they are passed in a different order.
        color.ToRgba(out var red, out var green, out var blue, out var alpha);
        return Windows.UI.Color.FromArgb(alpha, red, green, blue);
    }
}
