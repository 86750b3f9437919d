// Сценарий страниц: SitePage вызывает AppPages.load(имя) после первого рендера.
window.AppPages = {
    load(name) {
        document.documentElement.dataset.page = name;
    }
};
