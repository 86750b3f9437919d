using AudioChat.App.Services;

namespace AudioChat.App;

public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState)
    {
        // The page applies its saved theme through SetTheme once loaded; until then the title bar
        // follows the system theme.
        var dark = RequestedTheme == AppTheme.Dark;
        return new Window(new MainPage()) { TitleBar = WindowChrome.CreateTitleBar(dark) };
    }
}
