/*
 * Renders the /groups page as fixed HTML. The page has a navigation bar, a search field, and
 * sections for the user's groups, for all groups with previous/next pagination, and for search
 * results. A hidden dialog with a form for creating a group follows. The component keeps no state
 * and binds no data or events, so its output is the same on every render. The lists start with
 * placeholder text and the pagination buttons start disabled; any content beyond that has to reach
 * them through the element ids in the markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace AudioChat.App.Components.Pages
{
    /// <summary>
    /// Maps the relative URL /groups to this component, which matches the "groups" target that Home
    /// navigates to.
    /// </summary>
    [Route("/groups")]
    public class Groups : SitePage
    {
        /// <summary>
        /// Holds two raw HTML blocks emitted in array order, so the create-group dialog sits after
        /// the page container in the DOM. Each block goes to the browser verbatim as markup, not
        /// escaped text, so edits must stay well-formed HTML. The dialog starts with the hidden
        /// class, and its cancel button re-adds that class through an inline onclick, the only
        /// behavior defined in this markup. Inside the flex column, the order values give search
        /// results the same position 1 as the user's groups, ahead of all groups at 2.
        /// </summary>
        private static readonly string[] MarkupBlocks =
        {
            "<div class=\"page-container\"><nav class=\"navbar\"><div class=\"navbar-content\"><a class=\"navbar-brand\" href=\"groups\" title=\"К списку групп\"><img class=\"navbar-logo\" src=\"images/logo.png\" alt width=\"34\" height=\"34\"><span id=\"navbarBrand\">Audio Landelix</span></a>\n            <ul class=\"navbar-nav\"><li><button type=\"button\" id=\"themeToggle\" class=\"theme-toggle\" aria-label=\"Переключить тему\"><svg class=\"theme-toggle__moon\" width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M20 14.5A8 8 0 0 1 9.5 4a8 8 0 1 0 10.5 10.5z\"></path></svg><svg class=\"theme-toggle__sun\" width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"4\"></circle><path d=\"M12 2v2\"></path><path d=\"M12 20v2\"></path><path d=\"M4.9 4.9l1.4 1.4\"></path><path d=\"M17.7 17.7l1.4 1.4\"></path><path d=\"M2 12h2\"></path><path d=\"M20 12h2\"></path><path d=\"M4.9 19.1l1.4-1.4\"></path><path d=\"M17.7 6.3l1.4-1.4\"></path></svg></button></li>\n                <li><a href=\"groups\" class=\"active\">Мои группы</a></li>\n                <li id=\"auth-nav\"><a href=\"login\">Вход</a></li>\n                <li id=\"hidden-stats\" style=\"display: none; color: var(--text-secondary); font-size: 11px; margin-left: var(--spacing-md);\"><span id=\"stats-text\">Загрузка...</span></li></ul></div></nav>\n\n    <main class=\"content\"><div class=\"container\"><div class=\"page-header\"><h1>Группы</h1>\n                <button class=\"btn btn-primary\" id=\"createGroupBtn\"><svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" aria-hidden=\"true\"><path d=\"M12 5v14\"></path><path d=\"M5 12h14\"></path></svg>Создать группу</button></div>\n\n            \n            <div class=\"search-field\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"M20 20l-3.5-3.5\"></path></svg>\n                <label class=\"visually-hidden\" for=\"searchInput\">Поиск групп</label>\n                <input type=\"text\" id=\"searchInput\" class=\"form-input\" placeholder=\"Найти группу по названию\"></div>\n\n            \n            <div id=\"groupsSections\" style=\"display: flex; flex-direction: column; gap: var(--spacing-lg);\"><div id=\"myGroupsSection\" style=\"order: 1;\"><h2 class=\"section-title\">Мои группы</h2>\n                    <div id=\"myGroupsList\" class=\"groups-grid\"><p style=\"color: var(--text-secondary);\">Загрузка...</p></div></div>\n\n                \n                <div id=\"globalGroupsSection\" style=\"order: 2;\"><h2 class=\"section-title\">Все группы</h2>\n                    <div id=\"globalGroupsList\" class=\"groups-grid mb-md\"><p style=\"color: var(--text-secondary);\">Загрузка...</p></div>\n                    <div id=\"globalGroupsPagination\" class=\"d-flex gap-sm\" style=\"justify-content: center; align-items: center; flex-wrap: wrap;\"><button type=\"button\" class=\"btn btn-sm\" id=\"globalGroupsPrev\" disabled>← Назад</button>\n                        <span id=\"globalGroupsPageInfo\" style=\"color: var(--text-secondary); font-size: 13px; min-width: 120px; text-align: center;\">Страница 1</span>\n                        <button type=\"button\" class=\"btn btn-sm\" id=\"globalGroupsNext\" disabled>Вперёд →</button></div></div>\n\n                \n                <div id=\"searchResultsSection\" class=\"hidden\" style=\"order: 1;\"><h2 class=\"section-title\">Результаты поиска</h2>\n                    <div id=\"searchResultsList\" class=\"groups-grid\"><p style=\"color: var(--text-secondary);\">Введите запрос для поиска</p></div></div></div></div></main></div>\n\n\n",
            "<div id=\"createGroupModal\" class=\"modal-backdrop hidden\"><div class=\"card\" style=\"max-width: 500px; width: 90%; max-height: 90vh; overflow-y: auto;\"><div class=\"card-header\"><h3 class=\"card-title\">Создать группу</h3></div>\n        <div class=\"card-body\"><form id=\"createGroupForm\"><div class=\"form-group\"><label class=\"form-label\" for=\"groupName\">Название</label>\n                    <input type=\"text\" id=\"groupName\" class=\"form-input\" required>\n                    <div class=\"form-error\" id=\"groupNameError\"></div></div>\n                <div class=\"form-group\"><label class=\"form-label\" for=\"groupDescription\">Описание (необязательно)</label>\n                    <textarea id=\"groupDescription\" class=\"form-textarea\" rows=\"3\"></textarea></div>\n                <div class=\"form-group\"><label class=\"form-label\" for=\"groupPassword\">Пароль (необязательно)</label>\n                    <input type=\"password\" id=\"groupPassword\" class=\"form-input\">\n                    <div class=\"form-help\">Если оставить пустым, группа будет публичной</div></div>\n                <div class=\"form-group\"><button type=\"submit\" class=\"btn btn-primary\" style=\"width: 100%;\">Создать</button>\n                    <button type=\"button\" class=\"btn\" style=\"width: 100%; margin-top: var(--spacing-sm);\" onclick=\"document.getElementById('createGroupModal').classList.add('hidden')\">Отмена</button></div></form></div></div></div>"
        };

        /// <summary>
        /// Overrides the page name declared by SitePage with a value equal to this page's route
        /// segment.
        /// </summary>
        protected override string PageName => "groups";

        /// <summary>
        /// Builds the render tree directly instead of from a Razor template, emitting one markup
        /// frame per block and no elements, attributes or handlers of its own.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The loop index doubles as the frame sequence number, giving 0 for the page and 1 for
            // the dialog. Blazor's diffing pairs frames by sequence number across renders. That
            // pairing stays consistent because the array is only read here and its length never
            // changes. A new block appended at the end keeps the existing numbers attached to the
            // same content.
            for (var sequence = 0; sequence < MarkupBlocks.Length; sequence++)
            {
                // AddMarkupContent stores the whole string as a single markup frame, so the
                // browser parses it as HTML rather than displaying it as text.
                builder.AddMarkupContent(sequence, MarkupBlocks[sequence]);
            }
        }
    }
}
