// Stand-in for Microsoft.Maui.MauiWinUIApplication, MAUI's WinUI host, which plain net10.0 lacks. On
// launch it points MAUI's dispatcher and Essentials' MainThread at its UI thread and SecureStorage at
// the store in Essentials.cs, builds the MAUI app, creates the MAUI window through
// IApplication.CreateWindow, gives it a handler whose PlatformView is the stand-in WinUI window, and
// shows the page's BlazorWebView.
using System.Reflection;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui;

public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
{
    public IServiceProvider Services { get; protected set; } = null!;

    public IApplication Application { get; protected set; } = null!;

    protected abstract MauiApp CreateMauiApp();

    protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        var dispatcher = new UiDispatcher(Thread.CurrentThread, SynchronizationContext.Current!);
        DispatcherProvider.SetCurrent(new UiDispatcherProvider(dispatcher));
        CallInternal(typeof(MainThread), "SetCustomImplementation",
            (Func<bool>)(() => !dispatcher.IsDispatchRequired), (Action<Action>)(action => dispatcher.Dispatch(action)));
        CallInternal(typeof(SecureStorage), "SetDefault", new FileSecureStorage());

        var mauiApp = CreateMauiApp();
        Services = mauiApp.Services;
        IPlatformApplication.Current = this;
        Application = Services.GetRequiredService<IApplication>();

        var context = new MauiContext(Services);
        var window = (Microsoft.Maui.Controls.Window)Application.CreateWindow(new ActivationState(context));
        var platformWindow = new Microsoft.UI.Xaml.Window();
        window.Handler = new WindowHandler(platformWindow, context);
        platformWindow.Activate();

        if (window.Page is Microsoft.Maui.Controls.ContentPage { Content: BlazorWebView webView })
            await webView.ShowAsync(Services, Exit);
    }

    static void CallInternal(Type type, string method, params object[] arguments) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, arguments);

    /// <summary>
    /// Связывает окно MAUI с окном WinUI; свойства окна здесь ничего не отображают.
    /// </summary>
    sealed class WindowHandler(Microsoft.UI.Xaml.Window platformWindow, IMauiContext context) : IElementHandler
    {
        public object? PlatformView => platformWindow;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext => context;
        /// <summary>
        /// SetMauiContext ignores its argument in this stub, so MauiContext stays the context given
        /// at construction, and Invoke runs no command; MAUI's element handlers store the new
        /// context and pass commands to their command mapper.
        /// </summary>
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
    }

    sealed class UiDispatcherProvider(UiDispatcher dispatcher) : IDispatcherProvider
    {
        public IDispatcher? GetForCurrentThread() => dispatcher.IsDispatchRequired ? null : dispatcher;
    }

    /// <summary>
    /// Диспетчер UI-потока, как DispatcherQueue в WinUI.
    /// </summary>
    sealed class UiDispatcher(Thread uiThread, SynchronizationContext uiContext) : IDispatcher
    {
        public bool IsDispatchRequired => Thread.CurrentThread != uiThread;

        public bool Dispatch(Action action)
        {
            uiContext.Post(_ => action(), null);
            // Dispatch always returns true in this stub, even when nothing will run the posted
            // action; MAUI's WinUI dispatcher returns whether DispatcherQueue.TryEnqueue accepted
            // it.
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiTimer(this);
    }

    sealed class UiTimer(UiDispatcher dispatcher) : IDispatcherTimer
    {
        Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
