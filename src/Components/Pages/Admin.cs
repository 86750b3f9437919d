/*
 * Renders the admin page as one static block of markup. Through the SitePage base, it asks the
 * script bundle to load the page named "admin" after the first render. The component holds no
 * state and never re-renders with data. The statistics block and the access-denied notice both
 * start hidden, and the counters show "-" until something outside this class changes those
 * elements by their ids.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using AudioChat.App;
using AudioChat.App.Components;

namespace AudioChat.App.Components.Pages;

/// <summary>
/// Matched by the Router set up in Routes. A path that matches no page renders Home there instead.
/// </summary>
[Route("/admin")]
public class Admin : SitePage
{
    /// <summary>
    /// Emits the whole page as one markup frame at sequence 0, so the renderer treats it as a
    /// single opaque unit rather than as separate elements it could patch.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // The ids admin-content, access-denied, total-connections and last-update are the only
        // handles on the changing parts. Both containers carry display: none, so with no script
        // acting on them the page shows just the navbar and the heading.
        builder.AddMarkupContent(0, "<div class=\"page-container\"><nav class=\"navbar\"><div class=\"navbar-content\"><a class=\"navbar-brand\" href=\"groups\" title=\"К списку групп\"><img class=\"navbar-logo\" src=\"images/logo.png\" alt width=\"34\" height=\"34\"><span id=\"navbarBrand\">Audio Landelix</span></a>\n            <ul class=\"navbar-nav\"><li><button type=\"button\" id=\"themeToggle\" class=\"theme-toggle\" aria-label=\"Переключить тему\"><svg class=\"theme-toggle__moon\" width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M20 14.5A8 8 0 0 1 9.5 4a8 8 0 1 0 10.5 10.5z\"></path></svg><svg class=\"theme-toggle__sun\" width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"4\"></circle><path d=\"M12 2v2\"></path><path d=\"M12 20v2\"></path><path d=\"M4.9 4.9l1.4 1.4\"></path><path d=\"M17.7 17.7l1.4 1.4\"></path><path d=\"M2 12h2\"></path><path d=\"M20 12h2\"></path><path d=\"M4.9 19.1l1.4-1.4\"></path><path d=\"M17.7 6.3l1.4-1.4\"></path></svg></button></li>\n                <li><a href=\"groups\">Мои группы</a></li>\n                <li id=\"auth-nav\"><a href=\"login\">Вход</a></li></ul></div></nav>\n\n    <main class=\"content\"><div class=\"container\"><h1>Админ-панель</h1>\n            <div id=\"admin-content\" style=\"display: none;\"><div style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(250px, 1fr)); gap: var(--spacing-md); margin-bottom: var(--spacing-lg);\"><div class=\"card\"><div class=\"card-title\">Активных подключений</div>\n                        <div id=\"total-connections\" style=\"font-size: 48px; font-weight: bold; color: var(--accent-green);\">-</div>\n                        <div id=\"last-update\" style=\"font-size: 12px; color: var(--text-secondary); margin-top: var(--spacing-sm);\">Обновлено: -</div></div></div>\n\n                <div class=\"card\"><div class=\"card-title\">Информация</div>\n                    <div style=\"margin-top: var(--spacing-md); color: var(--text-secondary);\"><p>Показывается количество активных SignalR подключений к NotificationHub.</p>\n                        <p>Статистика обновляется каждые 10 секунд.</p></div></div></div>\n            <div id=\"access-denied\" style=\"display: none;\"><div class=\"alert alert-error\"><strong>Доступ запрещен</strong>\n                    <p>Эта страница доступна только администратору.</p>\n                    <a href=\"groups\" class=\"btn btn-primary\" style=\"margin-top: var(--spacing-md);\">Вернуться к группам</a></div></div></div></main></div>");
    }
    /// <summary>
    /// Passed to AppPages.load after the first render to name this page to the script bundle, so
    /// changing it changes which page setup runs.
    /// </summary>
    protected override string PageName => "admin";
}
