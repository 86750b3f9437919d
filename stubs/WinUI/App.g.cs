// Stand-in for what WinUI's XAML compiler generates from src/WinUI/App.xaml: the entry point and
// InitializeComponent (App.xaml declares no resources, so there is nothing to load).
namespace AudioChat.App.WinUI;

public partial class App
{
    void InitializeComponent()
    {
    }

    [STAThread]
    static void Main(string[] args) => Microsoft.UI.Xaml.Application.Start(_ => new App());
}
