/*
 * Serves the /login route as a fixed Russian-language sign-in screen. It shows a navigation bar
 * with a brand link, a theme toggle and a registration link, then a promotional hero section, then
 * a card holding a nickname and password form plus a guest-login button. All of it is emitted as
 * one static markup frame, so the component holds no state and never renders anything different.
 * No C# event handlers are wired; the form, the buttons and the per-field error containers carry
 * id attributes, which is how script on the page can find them. The page identifies itself to its
 * SitePage base through PageName.
 */
using AudioChat.App.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace AudioChat.App.Components.Pages;

/// <summary>
/// The route template is absolute, but links inside the markup (groups, register) are relative, so
/// they resolve against the document's base URI rather than against this route.
/// </summary>
[Route("/login")]
public class Login : SitePage
{
    /// <summary>
    /// Builds the render tree by hand instead of from Razor markup. The single frame at sequence 0
    /// always carries the same string, so diffing on any later render finds nothing to update.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // AddMarkupContent inserts the string as raw HTML, not encoded text, so any edit must keep
        // it well-formed and correctly escaped as a C# literal. The form has no action attribute
        // and no Blazor submit handler, so unless script attaches to it by its id, the browser
        // submits it to the current URL. nickNameError and passwordError start empty and serve as
        // slots for messages. guestLoginBtn lies outside the form and has type button, so clicking
        // it never submits the form.
        builder.AddMarkupContent(0, "<div class=\"page-container\"><nav class=\"navbar\"><div class=\"navbar-content\"><a class=\"navbar-brand\" href=\"groups\" title=\"К списку групп\"><img class=\"navbar-logo\" src=\"images/logo.png\" alt width=\"34\" height=\"34\"><span id=\"navbarBrand\">Audio Nimbus</span></a>\n            <ul class=\"navbar-nav\"><li><button type=\"button\" id=\"themeToggle\" class=\"theme-toggle\" aria-label=\"Переключить тему\"><svg class=\"theme-toggle__moon\" width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M20 14.5A8 8 0 0 1 9.5 4a8 8 0 1 0 10.5 10.5z\"></path></svg><svg class=\"theme-toggle__sun\" width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"4\"></circle><path d=\"M12 2v2\"></path><path d=\"M12 20v2\"></path><path d=\"M4.9 4.9l1.4 1.4\"></path><path d=\"M17.7 17.7l1.4 1.4\"></path><path d=\"M2 12h2\"></path><path d=\"M20 12h2\"></path><path d=\"M4.9 19.1l1.4-1.4\"></path><path d=\"M17.7 6.3l1.4-1.4\"></path></svg></button></li>\n                <li><a href=\"register\">Регистрация</a></li></ul></div></nav>\n\n    <main class=\"auth-layout\"><section class=\"auth-hero\"><span class=\"auth-badge\"><img src=\"images/mascot-joy.webp\" alt>Голосовой чат для своих</span>\n            <h1 class=\"auth-title\">Собирайтесь в группах и обменивайтесь эмоциями</h1>\n            <p class=\"auth-lead\">Группы с голосовыми каналами, чатом и стикерами. Работает в браузере и в приложении для Windows.</p>\n            <ul class=\"auth-features\"><li><svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M3 12h2\"></path><path d=\"M7 8v8\"></path><path d=\"M11 5v14\"></path><path d=\"M15 9v6\"></path><path d=\"M19 11v2\"></path></svg>Шумоподавление нейросетью</li>\n                <li><svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><rect x=\"3\" y=\"4\" width=\"18\" height=\"12\" rx=\"2\"></rect><path d=\"M8 20h8\"></path><path d=\"M12 16v4\"></path></svg>Демонстрация экрана</li>\n                <li><svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\"></circle><path d=\"M8.5 14.5c1 1.2 2.2 1.8 3.5 1.8s2.5-.6 3.5-1.8\"></path><path d=\"M9 9.5h.01\"></path><path d=\"M15 9.5h.01\"></path></svg>Стикеры в чате</li></ul></section>\n\n        <div class=\"auth-card-wrap\"><img class=\"auth-sticker auth-sticker--left\" src=\"images/mascot-idea.webp\" alt>\n            <img class=\"auth-sticker auth-sticker--right\" src=\"images/mascot-party.webp\" alt>\n            <div class=\"auth-card\"><img class=\"auth-card-mascot\" src=\"images/logo-256.webp\" alt width=\"120\" height=\"120\">\n                <div class=\"auth-card-heading\"><h2>С возвращением</h2>\n                    <p>Войдите, чтобы продолжить разговор</p></div>\n                <form id=\"loginForm\"><div class=\"form-group\"><label class=\"form-label\" for=\"nickName\">Никнейм</label>\n                        <input type=\"text\" id=\"nickName\" name=\"nickName\" class=\"form-input\" required autocomplete=\"username\" autofocus>\n                        <div class=\"form-error\" id=\"nickNameError\"></div></div>\n\n                    <div class=\"form-group\"><label class=\"form-label\" for=\"password\">Пароль</label>\n                        <input type=\"password\" id=\"password\" name=\"password\" class=\"form-input\" required autocomplete=\"current-password\">\n                        <div class=\"form-error\" id=\"passwordError\"></div></div>\n\n                    <div class=\"form-group\"><button type=\"submit\" class=\"btn btn-primary btn-lg\" style=\"width: 100%;\">\n                            Войти\n                        </button></div>\n\n                    <p class=\"auth-switch\">\n                        Нет аккаунта? <a href=\"register\">Зарегистрироваться</a></p></form>\n\n                <div class=\"auth-divider\"><span>или</span></div>\n                <button type=\"button\" id=\"guestLoginBtn\" class=\"btn btn-soft btn-lg\" style=\"width: 100%;\">Войти гостем</button>\n                <p class=\"auth-guest-note\">Без регистрации, имя выдадим автоматически</p></div></div></main></div>");
    }

    /// <summary>
    /// A fixed identifier handed to the SitePage base; it matches the route segment without the
    /// leading slash.
    /// </summary>
    protected override string PageName => "login";
}
