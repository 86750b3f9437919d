using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace AudioChat.App.Components;

/// <summary>
/// Базовый класс страниц: после первого рендера сообщает общему бандлу
/// AppPages имя страницы, чтобы он выполнил её инициализацию.
/// </summary>
public abstract class SitePage : ComponentBase
{
    protected abstract string PageName { get; }

    [Inject] private IJSRuntime JS { get; set; } = default!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once per component instance. PageName must match a key the AppPages bundle handles.
        if (firstRender)
            await JS.InvokeVoidAsync("AppPages.load", PageName);
    }
}
