/*
 * Builds the window's only page: a BlazorWebView that loads the host page and renders the Routes
 * component into it.
 */
using AudioChat.App.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace AudioChat.App;

/// <summary>
/// Единственная страница окна: BlazorWebView с host-страницей wwwroot/index.html.
/// </summary>
public class MainPage : ContentPage
{
    public MainPage()
    {
        var webView = new BlazorWebView { HostPage = "wwwroot/index.html" };
        // Routes renders into the host-page element with id app, so index.html needs an element
        // with that id.
        webView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Routes) });
        Content = webView;
    }
}
