// Сценарий страниц. Разметка страниц статична; SitePage после первого рендера вызывает
// AppPages.load(имя), и здесь по id элементов подключается всё поведение. Нативная сторона
// доступна только через NativeBridge, сервер - только через NativeBridge.ApiRequest.
(function () {
    'use strict';

    const $ = id => document.getElementById(id);
    const native = (method, ...args) => DotNet.invokeMethodAsync('AudioChat.App', method, ...args);
    const STICKERS = ['images/mascot-joy.webp', 'images/mascot-idea.webp', 'images/mascot-party.webp'];
    // Вход, регистрация, гость, refresh и выход сами меняют сессию: их 401 не ведёт к refresh.
    const SESSION_CALLS = /api\/Auth\/(login|register|guest|refresh|logout)/i;

    let me = null;
    let pageTimers = [];
    let pageCleanup = [];
    let commonStarted = false;

    function esc(value) {
        return String(value ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
    }

    function show(element, visible) {
        if (element) element.classList.toggle('hidden', !visible);
    }

    function every(ms, action) {
        pageTimers.push(setInterval(action, ms));
    }

    function go(route) {
        location.href = route;
    }

    /**
     * Запрос к серверу через ApiSession. На 401 обычного запроса один раз пробуем
     * api/Auth/refresh и повторяем запрос.
     */
    async function api(method, url, body, retried) {
        const response = await native('ApiRequest', method, url, body === undefined ? null : JSON.stringify(body));
        if (response.status === 401 && !retried && !SESSION_CALLS.test(url)) {
            const refresh = await native('ApiRequest', 'POST', 'api/Auth/refresh', null);
            if (refresh.status === 200) return api(method, url, body, true);
        }
        let data = null;
        if (response.body && /json/i.test(response.contentType || '')) {
            try { data = JSON.parse(response.body); } catch { data = null; }
        }
        return { status: response.status, ok: response.status >= 200 && response.status < 300, data };
    }

    function errorText(result, fallback) {
        return (result.data && (result.data.error || result.data.title)) || fallback;
    }

    // ---- Общее для всех страниц ----

    function applyTheme(theme) {
        document.documentElement.dataset.theme = theme;
        localStorage.setItem('theme', theme);
        native('SetTheme', theme);
    }

    function setupTheme() {
        applyTheme(localStorage.getItem('theme') || (matchMedia('(prefers-color-scheme: dark)').matches ? 'dark' : 'light'));
        const toggle = $('themeToggle');
        if (toggle) toggle.onclick = () => applyTheme(document.documentElement.dataset.theme === 'dark' ? 'light' : 'dark');
    }

    function renderAuthNav() {
        const nav = $('auth-nav');
        if (!nav || !me) return;
        nav.innerHTML = `<span class="nav-user">${esc(me.nickName)}</span> <button type="button" class="btn btn-sm" id="logoutBtn">Выйти</button>`;
        $('logoutBtn').onclick = async () => {
            await api('POST', 'api/Auth/logout');
            go('login');
        };
    }

    async function updateHiddenStats() {
        const stats = $('hidden-stats');
        if (!stats || !me || !me.isAdmin) return;
        const result = await api('GET', 'api/Admin/stats');
        if (!result.ok) return;
        $('stats-text').textContent = `Онлайн: ${result.data.totalConnections}`;
        stats.style.display = '';
    }

    /** audiochat://group?id=5 и https://host/group?id=5 ведут на страницу group?id=5. */
    function linkRoute(link) {
        try {
            const url = new URL(link);
            const path = url.protocol === 'audiochat:' ? url.host + url.pathname : url.pathname;
            return path.replace(/^\/+|\/+$/g, '') + url.search;
        } catch {
            return null;
        }
    }

    async function takePendingLink() {
        const link = await native('TakePendingLink');
        if (link) go(linkRoute(link) || 'groups');
    }

    async function checkForUpdate() {
        const info = await native('CheckForUpdate');
        if (!info) return;
        const banner = document.createElement('div');
        banner.className = 'update-banner';
        banner.innerHTML = `<span>Доступна версия ${esc(info.version)}. ${esc(info.notes)}</span>
            <button type="button" class="btn btn-sm btn-primary">Обновить</button><span class="update-banner__status"></span>`;
        document.body.prepend(banner);
        const button = banner.querySelector('button');
        const status = banner.querySelector('.update-banner__status');
        button.onclick = async () => {
            button.disabled = true;
            const progress = setInterval(async () => { status.textContent = `${await native('GetUpdateProgress')}%`; }, 500);
            const result = await native('InstallUpdate');
            clearInterval(progress);
            status.textContent = result.message || (result.ok ? 'Обновление установлено' : '');
            button.disabled = result.ok;
        };
    }

    function toastContainer() {
        let container = document.querySelector('.toasts');
        if (!container) {
            container = document.createElement('div');
            container.className = 'toasts';
            document.body.appendChild(container);
        }
        return container;
    }

    function showToast(notification) {
        const toast = document.createElement('div');
        toast.className = 'toast';
        toast.dataset.type = notification.type;
        if (notification.type === 'invite') {
            toast.innerHTML = `<div><strong>${esc(notification.from)}</strong> приглашает вас в группу «${esc(notification.groupName)}»</div>
                <div class="toast__actions"><button type="button" class="btn btn-sm btn-primary" data-action="accept">Принять</button>
                <button type="button" class="btn btn-sm" data-action="close">Отклонить</button></div>`;
        } else {
            toast.innerHTML = `<div><strong>${esc(notification.groupName)}</strong> · ${esc(notification.from)}</div>
                <div class="toast__text">${esc(notification.text)}</div>
                <div class="toast__actions"><button type="button" class="btn btn-sm" data-action="close">Закрыть</button></div>`;
        }
        toast.onclick = async e => {
            const action = e.target.dataset.action;
            if (action === 'close') toast.remove();
            if (action === 'accept') {
                const result = await api('POST', `api/Notifications/${notification.id}/accept`);
                toast.remove();
                if (result.ok) go(`group?id=${notification.groupId}`);
            }
        };
        toastContainer().appendChild(toast);
    }

    async function pollNotifications() {
        if (!me) return;
        const result = await api('GET', 'api/Notifications');
        if (result.ok) result.data.forEach(showToast);
    }

    function startCommon() {
        // Раз на документ: ссылки, обновления и уведомления не зависят от страницы.
        if (commonStarted) return;
        commonStarted = true;
        takePendingLink();
        setInterval(takePendingLink, 2000);
        checkForUpdate();
        setInterval(pollNotifications, 3000);
    }

    // ---- Вход, регистрация, админка ----

    function clearErrors(form) {
        form.querySelectorAll('.form-error').forEach(e => { e.textContent = ''; });
    }

    function showFieldErrors(result, fallbackField) {
        const errors = result.data && result.data.errors;
        if (errors) {
            for (const [field, message] of Object.entries(errors)) {
                const slot = $(`${field.charAt(0).toLowerCase()}${field.slice(1)}Error`);
                if (slot) slot.textContent = Array.isArray(message) ? message.join(' ') : message;
            }
        } else {
            $(fallbackField).textContent = errorText(result, 'Не удалось выполнить запрос');
        }
    }

    function setupGuest() {
        $('guestLoginBtn').onclick = async () => {
            const result = await api('POST', 'api/Auth/guest');
            if (result.ok) go('groups');
        };
    }

    const pages = {};

    pages.login = () => {
        const form = $('loginForm');
        form.onsubmit = async e => {
            e.preventDefault();
            clearErrors(form);
            const result = await api('POST', 'api/Auth/login', { nickName: $('nickName').value.trim(), password: $('password').value });
            if (result.ok) go('groups');
            else if (result.status === 401) $('passwordError').textContent = errorText(result, 'Неверный никнейм или пароль');
            else showFieldErrors(result, 'nickNameError');
        };
        setupGuest();
    };

    pages.register = () => {
        const form = $('registerForm');
        form.onsubmit = async e => {
            e.preventDefault();
            clearErrors(form);
            if ($('password').value !== $('confirmPassword').value) {
                $('confirmPasswordError').textContent = 'Пароли не совпадают';
                return;
            }
            const result = await api('POST', 'api/Auth/register', {
                nickName: $('nickName').value.trim(),
                password: $('password').value,
                email: $('email').value.trim() || null
            });
            if (result.ok) go('groups');
            else if (result.status === 409) $('nickNameError').textContent = errorText(result, 'Этот никнейм уже занят');
            else showFieldErrors(result, 'nickNameError');
        };
        setupGuest();
    };

    pages.admin = async () => {
        if (!me || !me.isAdmin) {
            $('access-denied').style.display = '';
            return;
        }
        $('admin-content').style.display = '';
        const refresh = async () => {
            const result = await api('GET', 'api/Admin/stats');
            if (!result.ok) return;
            $('total-connections').textContent = result.data.totalConnections;
            $('last-update').textContent = `Обновлено: ${new Date(result.data.updatedAt).toLocaleTimeString()}`;
        };
        every(10000, refresh);
        await refresh();
    };

    // ---- Список групп ----

    function groupCards(groups, empty) {
        if (!groups.length) return `<p style="color: var(--text-secondary);">${empty}</p>`;
        return groups.map(g => `<a class="group-card" href="group?id=${g.id}">
            <div class="group-card__name">${esc(g.name)}${g.hasPassword ? ' <span title="Вход по паролю">🔒</span>' : ''}</div>
            ${g.description ? `<div class="group-card__description">${esc(g.description)}</div>` : ''}
            <div class="group-card__meta">Участников: ${g.memberCount}</div></a>`).join('');
    }

    pages.groups = async () => {
        let page = 1;
        let searchTimer = null;

        async function loadMine() {
            if (!me) {
                $('myGroupsList').innerHTML = '<p style="color: var(--text-secondary);"><a href="login">Войдите</a>, чтобы увидеть свои группы</p>';
                return;
            }
            const result = await api('GET', 'api/Groups/my');
            if (result.ok) $('myGroupsList').innerHTML = groupCards(result.data, 'Вы пока не состоите ни в одной группе');
        }

        async function loadGlobal() {
            const result = await api('GET', `api/Groups?page=${page}`);
            if (!result.ok) return;
            page = result.data.page;
            $('globalGroupsList').innerHTML = groupCards(result.data.items, 'Групп пока нет');
            $('globalGroupsPageInfo').textContent = `Страница ${result.data.page} из ${result.data.totalPages}`;
            $('globalGroupsPrev').disabled = result.data.page <= 1;
            $('globalGroupsNext').disabled = result.data.page >= result.data.totalPages;
        }

        async function search() {
            const query = $('searchInput').value.trim();
            // Результаты поиска и обычные разделы занимают одно место: переключаются вместе.
            show($('searchResultsSection'), !!query);
            show($('myGroupsSection'), !query);
            show($('globalGroupsSection'), !query);
            if (!query) return;
            const result = await api('GET', `api/Groups/search?q=${encodeURIComponent(query)}`);
            if (result.ok && $('searchInput').value.trim() === query)
                $('searchResultsList').innerHTML = groupCards(result.data, 'Ничего не найдено');
        }

        $('globalGroupsPrev').onclick = () => { page--; loadGlobal(); };
        $('globalGroupsNext').onclick = () => { page++; loadGlobal(); };
        $('searchInput').oninput = () => {
            clearTimeout(searchTimer);
            searchTimer = setTimeout(search, 300);
        };

        $('createGroupBtn').onclick = () => {
            if (!me) return go('login');
            $('groupNameError').textContent = '';
            show($('createGroupModal'), true);
            $('groupName').focus();
        };
        $('createGroupForm').onsubmit = async e => {
            e.preventDefault();
            const name = $('groupName').value.trim();
            if (!name) {
                $('groupNameError').textContent = 'Введите название группы';
                return;
            }
            const result = await api('POST', 'api/Groups', {
                name,
                description: $('groupDescription').value.trim() || null,
                password: $('groupPassword').value || null
            });
            if (result.ok) go(`group?id=${result.data.id}`);
            else $('groupNameError').textContent = (result.data && result.data.errors && result.data.errors.name) || errorText(result, 'Не удалось создать группу');
        };

        await Promise.all([loadMine(), loadGlobal()]);
    };

    window.AppPages = {
        async load(name) {
            pageTimers.forEach(clearInterval);
            pageTimers = [];
            pageCleanup.splice(0).forEach(cleanup => cleanup());
            // Страница перезагрузилась: нативная сторона забывает прежнее аудио-подключение.
            await native('PageLoaded');
            setupTheme();
            const session = await api('GET', 'api/Auth/me');
            me = session.ok ? session.data : null;
            renderAuthNav();
            updateHiddenStats();
            startCommon();
            if (pages[name]) await pages[name]();
            document.documentElement.dataset.page = name;
        },

        hotkey(kind, pressed) {
            if (AppPages.onHotkey) AppPages.onHotkey(kind, pressed);
        }
    };
})();
