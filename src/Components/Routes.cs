using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace AudioChat.App.Components;

/// <summary>
/// The Router scans the MauiProgram assembly for [Route] components. Matched pages get MainLayout.
/// </summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers 0 to 7 are fixed constants. Render-tree diffing relies on them staying
        // the same between renders.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
        __builder.AddComponentParameter(1, "AppAssembly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(global::AudioChat.App.MauiProgram).Assembly));
        __builder.AddAttribute(2, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((global::Microsoft.AspNetCore.Components.RouteData routeData) => (__builder2) =>
        {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(3);
            __builder2.AddComponentParameter(4, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
            __builder2.AddComponentParameter(5, "DefaultLayout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(global::AudioChat.App.Components.Layout.MainLayout)));
            __builder2.CloseComponent();
        }
        ));
        // Unmatched paths render Home directly, without MainLayout, and the URL stays unchanged.
        __builder.AddAttribute(6, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<global::AudioChat.App.Components.Pages.Home>(7);
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}

/// <summary>
/// Renders nothing.
/// </summary>
public class _Imports : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    }
}
