// Stand-in for the WinUI 3 and Windows types that the project uses (Microsoft.UI.Xaml.Application and
// Window, Microsoft.UI.Windowing.AppWindow with its title bar, Microsoft.UI.Colors, Windows.UI.Color).
// Not the Windows App SDK: there is no Windows here. Application.Start runs a plain UI-thread message
// loop, and the window only holds the title-bar colours that the app sets on it.
using System.Collections.Concurrent;

namespace Microsoft.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public class ApplicationInitializationCallbackParams
    {
    }

    public class LaunchActivatedEventArgs
    {
        public string Arguments { get; init; } = string.Empty;
    }

    /// <summary>
    /// Приложение WinUI: <see cref="Start"/> создаёт его на UI-потоке и крутит очередь сообщений до <see cref="Exit"/>.
    /// </summary>
    public class Application
    {
        static UiSynchronizationContext? _context;

        public static Application Current { get; private set; } = null!;

        public Application() => Current = this;

        public static void Start(ApplicationInitializationCallback callback)
        {
            var context = new UiSynchronizationContext();
            _context = context;
            SynchronizationContext.SetSynchronizationContext(context);
            context.Post(_ =>
            {
                callback(new ApplicationInitializationCallbackParams());
                Current.OnLaunched(new LaunchActivatedEventArgs());
            }, null);
            context.Run();
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }

        public void Exit() => _context?.Complete();

        sealed class UiSynchronizationContext : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

            public override void Post(SendOrPostCallback d, object? state)
            {
                try { _queue.Add((d, state)); }
                catch (InvalidOperationException) { } // очередь уже закрыта: приложение завершается
            }

            public override void Send(SendOrPostCallback d, object? state) => throw new NotSupportedException();

            public void Complete() => _queue.CompleteAdding();

            public void Run()
            {
                foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                    callback(state);
            }
        }
    }

    public class Window
    {
        public Microsoft.UI.Windowing.AppWindow AppWindow { get; } = new();

        public void Activate()
        {
        }
    }
}

namespace Microsoft.UI.Windowing
{
    public class AppWindow
    {
        public AppWindowTitleBar TitleBar { get; } = new();
    }

    public class AppWindowTitleBar
    {
        public Windows.UI.Color? ButtonBackgroundColor { get; set; }
        public Windows.UI.Color? ButtonInactiveBackgroundColor { get; set; }
        public Windows.UI.Color? ButtonForegroundColor { get; set; }
        public Windows.UI.Color? ButtonInactiveForegroundColor { get; set; }
        public Windows.UI.Color? ButtonHoverBackgroundColor { get; set; }
        public Windows.UI.Color? ButtonHoverForegroundColor { get; set; }
        public Windows.UI.Color? ButtonPressedBackgroundColor { get; set; }
        public Windows.UI.Color? ButtonPressedForegroundColor { get; set; }
    }
}

namespace Microsoft.UI
{
    public static class Colors
    {
        public static Windows.UI.Color Transparent => Windows.UI.Color.FromArgb(0, 255, 255, 255);
    }
}

namespace Windows.UI
{
    public record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }
}
