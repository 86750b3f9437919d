/*
 * Sets up routing: a Router finds routable components in the app assembly and renders a match
 * inside MainLayout. It shows Home for any address that matches nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace AudioChat.App.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
        // Routes are discovered only in the assembly that holds MauiProgram, so pages in other
        // assemblies are not found.
        builder.AddComponentParameter(1, "AppAssembly", typeof(global::AudioChat.App.MauiProgram).Assembly);
        builder.AddAttribute(2, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((global::Microsoft.AspNetCore.Components.RouteData routeData) => (childBuilder) =>
        {
            childBuilder.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(3);
            childBuilder.AddComponentParameter(4, "RouteData", routeData);
            // RouteView renders the matched page with its route data; MainLayout applies only when
            // the page declares no layout of its own.
            childBuilder.AddComponentParameter(5, "DefaultLayout", typeof(global::AudioChat.App.Components.Layout.MainLayout));
            childBuilder.CloseComponent();
        }
        ));
        // An unknown path renders Home in place, without changing the address.
        builder.AddAttribute(6, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((childBuilder) =>
        {
            childBuilder.OpenComponent<global::AudioChat.App.Components.Pages.Home>(7);
            childBuilder.CloseComponent();
        }
        ));
        builder.CloseComponent();
    }
}

public class _Imports : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
    }
}
