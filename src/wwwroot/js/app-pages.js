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

    const renderedHtml = new WeakMap();

    /** Перерисовывает элемент, только если его разметка изменилась. */
    function setHtml(element, html) {
        if (renderedHtml.get(element) === html) return;
        renderedHtml.set(element, html);
        element.innerHTML = html;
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

    // ---- Голосовые каналы ----

    const AUDIO_DEFAULTS = {
        pushToTalk: false, pttKey: 0, muteKey: 0, noiseSuppression: true, echoCancellation: true,
        autoGainControl: true, useDeepFilter: false, deepFilterLimit: 24, useRNNoise: false
    };
    const AUDIO_CHECKBOXES = ['pushToTalk', 'noiseSuppression', 'echoCancellation', 'autoGainControl', 'useDeepFilter', 'useRNNoise'];
    const NO_NEURAL_DENOISER = 'В этой сборке нет нейросетевого шумоподавления: работает шумоподавление браузера.';

    function audioSettings() {
        return { ...AUDIO_DEFAULTS, ...JSON.parse(localStorage.getItem('audioSettings') || '{}') };
    }

    /** Ограничения микрофона; вместо нейросетей работает подавление шума браузера. */
    function micConstraints(settings) {
        return {
            audio: {
                echoCancellation: settings.echoCancellation,
                autoGainControl: settings.autoGainControl,
                noiseSuppression: settings.noiseSuppression || settings.useDeepFilter || settings.useRNNoise
            }
        };
    }

    /** Виртуальный код клавиши Windows (совпадает с keyCode) в подпись кнопки. */
    function keyName(vk) {
        if (!vk) return 'Не задана';
        if ((vk >= 48 && vk <= 57) || (vk >= 65 && vk <= 90)) return String.fromCharCode(vk);
        if (vk >= 112 && vk <= 135) return `F${vk - 111}`;
        return { 16: 'Shift', 17: 'Ctrl', 18: 'Alt', 20: 'Caps Lock', 32: 'Пробел', 192: '`' }[vk] || `Клавиша ${vk}`;
    }

    const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));

    function voiceSection(currentGroup, reload) {
        let draft = null;
        let capturing = null;

        const state = () => AppPages.voice;
        const micLive = v => !v.muted && (!audioSettings().pushToTalk || v.pttHeld);

        function applyMic() {
            const v = state();
            if (!v) return;
            const live = micLive(v);
            v.stream.getAudioTracks().forEach(track => { track.enabled = live; });
            document.querySelectorAll('.voice-mic').forEach(e => {
                e.classList.toggle('live', live);
                e.textContent = micText(v);
            });
        }

        function micText(v) {
            if (v.muted) return 'Микрофон выключен';
            if (micLive(v)) return 'Микрофон включён';
            return `Рация: удерживайте ${keyName(audioSettings().pttKey)}`;
        }

        function channelHtml(group, channel) {
            const v = state();
            const current = v && v.channelId === channel.id;
            const people = channel.participants.map(p => esc(p.nickName) + (p.muted ? ' 🔇' : '')).join(', ');
            const controls = current
                ? `<div class="voice-controls"><span class="voice-mic${micLive(v) ? ' live' : ''}">${micText(v)}</span>
                    <button type="button" class="btn btn-sm" data-action="mute">${v.muted ? 'Включить микрофон' : 'Выключить микрофон'}</button>
                    <button type="button" class="btn btn-sm" data-action="screen">${v.screen ? 'Остановить показ' : 'Показать экран'}</button>
                    <button type="button" class="btn btn-sm btn-danger" data-action="leave">Выйти</button></div>`
                : group.isMember ? '<button type="button" class="btn btn-sm btn-primary" data-action="join">Войти</button>' : '';
            return `<div class="audio-channel${current ? ' current' : ''}" data-channel="${channel.id}">
                <div class="audio-channel__name">${esc(channel.name)}</div>
                ${channel.description ? `<div class="audio-channel__description">${esc(channel.description)}</div>` : ''}
                <div class="audio-channel__participants">${people || 'Пока никого'}</div>${controls}</div>`;
        }

        function render() {
            const group = currentGroup();
            if (!group) return;
            const html = (group.channels.map(c => channelHtml(group, c)).join('')
                || '<p style="color: var(--text-secondary);">Голосовых каналов пока нет</p>')
                + '<button type="button" class="btn btn-sm" data-action="settings" style="width: 100%;">Настройки звука</button>';
            setHtml($('audioChannelsList'), html);
            setHtml($('mobileAudioChannelsList'), html);

            const total = group.channels.reduce((sum, c) => sum + c.participants.length, 0);
            $('voiceNowCount').hidden = total === 0;
            $('voiceNowCount').textContent = `· ${total} в голосе`;

            const v = state();
            const channel = v && group.channels.find(c => c.id === v.channelId);
            $('audioParticipantsSection').style.display = channel ? '' : 'none';
            if (!channel) return;
            setHtml($('audioParticipantsList'), channel.participants
                .map(p => `<div class="member">${esc(p.nickName)}${p.muted ? ' 🔇' : ''}</div>`).join(''));
            // Ушедшие участники: их соединения закрываются.
            for (const [userId, peer] of v.peers)
                if (!channel.participants.some(p => p.id === userId)) closePeer(v, userId, peer);
        }

        function signal(v, to, data) {
            return api('POST', `api/Channels/${v.channelId}/signal`, { to, data: JSON.stringify(data) });
        }

        function createPeer(v, userId) {
            const pc = new RTCPeerConnection({ iceServers: [] });
            const peer = { pc, audio: null, pending: [], screenSender: null };
            v.peers.set(userId, peer);
            v.stream.getTracks().forEach(track => pc.addTrack(track, v.stream));
            if (v.screen) peer.screenSender = pc.addTrack(v.screen.getVideoTracks()[0], v.screen);
            pc.onicecandidate = e => { if (e.candidate) signal(v, userId, { type: 'candidate', candidate: e.candidate }); };
            pc.ontrack = e => {
                const stream = e.streams[0] || new MediaStream([e.track]);
                if (e.track.kind === 'audio') {
                    peer.audio = peer.audio || new Audio();
                    peer.audio.srcObject = stream;
                    peer.audio.play().catch(() => {});
                } else {
                    showVideo(userId, stream, e.track);
                }
            };
            return peer;
        }

        function closePeer(v, userId, peer) {
            peer.pc.close();
            if (peer.audio) peer.audio.srcObject = null;
            removeVideo(userId);
            v.peers.delete(userId);
        }

        async function offer(v, userId, peer) {
            const description = await peer.pc.createOffer();
            await peer.pc.setLocalDescription(description);
            await signal(v, userId, { type: 'offer', sdp: description.sdp });
        }

        async function remoteDescription(peer, description) {
            await peer.pc.setRemoteDescription(description);
            for (const candidate of peer.pending.splice(0)) await peer.pc.addIceCandidate(candidate).catch(() => {});
        }

        async function pollSignals() {
            const v = state();
            if (!v || v.polling) return;
            v.polling = true;
            try {
                const result = await api('GET', `api/Channels/${v.channelId}/signals`);
                if (!result.ok || state() !== v) return;
                for (const { from, data } of result.data) {
                    const message = JSON.parse(data);
                    let peer = v.peers.get(from);
                    if (message.type === 'offer') {
                        peer = peer || createPeer(v, from);
                        await remoteDescription(peer, { type: 'offer', sdp: message.sdp });
                        const answer = await peer.pc.createAnswer();
                        await peer.pc.setLocalDescription(answer);
                        await signal(v, from, { type: 'answer', sdp: answer.sdp });
                    } else if (peer && message.type === 'answer') {
                        await remoteDescription(peer, { type: 'answer', sdp: message.sdp });
                    } else if (peer && message.type === 'candidate') {
                        if (peer.pc.remoteDescription) await peer.pc.addIceCandidate(message.candidate).catch(() => {});
                        else peer.pending.push(message.candidate);
                    }
                }
            } finally {
                v.polling = false;
            }
        }

        function showVideo(userId, stream, track) {
            removeVideo(userId);
            const video = document.createElement('video');
            video.autoplay = true;
            video.playsInline = true;
            video.muted = true;
            video.dataset.user = userId;
            video.srcObject = stream;
            $('videoOverlayContainer').appendChild(video);
            show($('videoOverlay'), true);
            track.onended = track.onmute = () => removeVideo(userId);
        }

        function removeVideo(userId) {
            $('videoOverlayContainer').querySelector(`video[data-user="${userId}"]`)?.remove();
            if (!$('videoOverlayContainer').children.length) show($('videoOverlay'), false);
        }

        async function join(channelId) {
            const group = currentGroup();
            const channel = group.channels.find(c => c.id === channelId);
            if (state()) await leave(true);
            if (!await native('RequestMicrophonePermission')) {
                showError('Нет доступа к микрофону. Разрешите его приложению в параметрах Windows.');
                return;
            }
            const settings = audioSettings();
            let stream;
            try {
                stream = await navigator.mediaDevices.getUserMedia(micConstraints(settings));
            } catch {
                showError('Не удалось включить микрофон');
                return;
            }
            const result = await api('POST', `api/Channels/${channelId}/join`);
            if (!result.ok) {
                stream.getTracks().forEach(track => track.stop());
                showError(errorText(result, 'Не удалось войти в канал'));
                return;
            }
            const v = AppPages.voice = { channelId, stream, peers: new Map(), muted: false, pttHeld: false, screen: null };
            v.signalTimer = setInterval(pollSignals, 1000);
            applyMic();
            await native('AudioConnected', channel.name, v.muted);
            await native('SetHotkeys', settings.pttKey, settings.muteKey);
            // Входящий звонит тем, кто уже в канале.
            for (const participant of result.data)
                if (participant.id !== me.id) await offer(v, participant.id, createPeer(v, participant.id));
            await reload();
        }

        /** quiet: страница уже сменилась, перерисовывать нечего. */
        async function leave(quiet) {
            const v = state();
            if (!v) return;
            AppPages.voice = null;
            clearInterval(v.signalTimer);
            for (const [userId, peer] of v.peers) closePeer(v, userId, peer);
            v.stream.getTracks().forEach(track => track.stop());
            if (v.screen) v.screen.getTracks().forEach(track => track.stop());
            await api('POST', `api/Channels/${v.channelId}/leave`);
            await native('AudioDisconnected');
            if (!quiet) await reload();
        }

        async function toggleMute() {
            const v = state();
            if (!v) return;
            v.muted = !v.muted;
            applyMic();
            await native('AudioMuteChanged', v.muted);
            await api('PUT', `api/Channels/${v.channelId}/mute`, { muted: v.muted });
            await reload();
        }

        function setPtt(pressed) {
            const v = state();
            if (!v || v.pttHeld === pressed) return;
            v.pttHeld = pressed;
            applyMic();
        }

        async function toggleScreen() {
            const v = state();
            if (v.screen) {
                const screen = v.screen;
                v.screen = null;
                screen.getTracks().forEach(track => track.stop());
                for (const [userId, peer] of v.peers) {
                    if (peer.screenSender) peer.pc.removeTrack(peer.screenSender);
                    peer.screenSender = null;
                    await offer(v, userId, peer);
                }
            } else {
                try {
                    v.screen = await navigator.mediaDevices.getDisplayMedia({ video: true });
                } catch {
                    return;
                }
                const track = v.screen.getVideoTracks()[0];
                track.onended = () => { if (v.screen) toggleScreen(); };
                for (const [userId, peer] of v.peers) {
                    peer.screenSender = peer.pc.addTrack(track, v.screen);
                    await offer(v, userId, peer);
                }
            }
            render();
        }

        // Настройки звука
        function fillSettings() {
            AUDIO_CHECKBOXES.forEach(key => { $(key).checked = draft[key]; });
            $('deepFilterLimit').value = draft.deepFilterLimit;
            document.querySelectorAll('.hotkey-btn').forEach(button => {
                button.textContent = capturing === button.dataset.hotkey ? 'Нажмите клавишу…' : keyName(draft[button.dataset.hotkey]);
                button.classList.toggle('capturing', capturing === button.dataset.hotkey);
            });
            updateDenoiser();
        }

        function readSettings() {
            AUDIO_CHECKBOXES.forEach(key => { draft[key] = $(key).checked; });
            draft.deepFilterLimit = Number($('deepFilterLimit').value);
        }

        function updateDenoiser() {
            $('deepFilterLimitValue').textContent = `${$('deepFilterLimit').value} дБ`;
            $('deepFilterStrength').style.display = $('useDeepFilter').checked ? '' : 'none';
            $('denoiserStatus').hidden = !$('useDeepFilter').checked && !$('useRNNoise').checked;
            $('denoiserStatus').textContent = NO_NEURAL_DENOISER;
            $('rnnoiseAvailabilityHint').style.display = $('useRNNoise').checked ? '' : 'none';
            $('rnnoiseAvailabilityHint').textContent = 'RNNoise в этой сборке недоступен. ' + NO_NEURAL_DENOISER;
        }

        function openSettings() {
            draft = audioSettings();
            capturing = null;
            $('hotkeyError').textContent = '';
            $('hotkeyHint').textContent = 'Клавиши работают, даже когда окно свёрнуто.';
            $('audioSettingsStatus').style.display = 'none';
            const group = currentGroup();
            $('sfxBan').checked = !!(group && group.sfxBan);
            fillSettings();
            show($('audioSettingsModal'), true);
        }

        function captureKey(e) {
            if (!capturing) return;
            e.preventDefault();
            e.stopPropagation();
            const other = capturing === 'pttKey' ? 'muteKey' : 'pttKey';
            if (e.key === 'Escape') {
                $('hotkeyError').textContent = '';
            } else if (e.keyCode === draft[other]) {
                $('hotkeyError').textContent = 'Клавиши рации и выключения микрофона должны различаться';
            } else {
                draft[capturing] = e.keyCode;
                $('hotkeyError').textContent = '';
            }
            readSettings();
            capturing = null;
            fillSettings();
        }

        async function applySettings() {
            readSettings();
            localStorage.setItem('audioSettings', JSON.stringify(draft));
            const status = $('audioSettingsStatus');
            status.style.display = '';
            status.textContent = 'Настройки применены';
            const v = state();
            if (!v) return;
            try {
                // Микрофон берётся заново с новыми ограничениями и подменяется во всех соединениях.
                const stream = await navigator.mediaDevices.getUserMedia(micConstraints(draft));
                const track = stream.getAudioTracks()[0];
                for (const peer of v.peers.values())
                    for (const sender of peer.pc.getSenders())
                        if (sender.track && sender.track.kind === 'audio') await sender.replaceTrack(track);
                v.stream.getTracks().forEach(old => old.stop());
                v.stream = stream;
                applyMic();
                await native('SetHotkeys', draft.pttKey, draft.muteKey);
                status.textContent = 'Настройки применены, микрофон перезапущен';
            } catch {
                status.textContent = 'Настройки сохранены, но микрофон недоступен';
            }
        }

        async function micCheck() {
            const button = $('micCheckBtn');
            const hint = $('micCheckHint');
            const original = hint.textContent;
            button.disabled = true;
            try {
                readSettings();
                const stream = await navigator.mediaDevices.getUserMedia(micConstraints(draft));
                const context = new AudioContext();
                const analyser = context.createAnalyser();
                context.createMediaStreamSource(stream).connect(analyser);
                const samples = new Uint8Array(analyser.fftSize);
                const meter = setInterval(() => {
                    analyser.getByteTimeDomainData(samples);
                    const peak = samples.reduce((max, value) => Math.max(max, Math.abs(value - 128)), 0);
                    $('micMeterBar').style.width = `${Math.min(100, Math.round(peak / 64 * 100))}%`;
                }, 50);
                const recorder = new MediaRecorder(stream);
                const chunks = [];
                recorder.ondataavailable = e => chunks.push(e.data);
                const stopped = new Promise(resolve => { recorder.onstop = resolve; });
                hint.textContent = 'Говорите: идёт запись 5 секунд…';
                recorder.start();
                await sleep(5000);
                recorder.stop();
                await stopped;
                clearInterval(meter);
                $('micMeterBar').style.width = '0%';
                stream.getTracks().forEach(track => track.stop());
                await context.close();
                hint.textContent = 'Воспроизведение записи…';
                const audio = new Audio(URL.createObjectURL(new Blob(chunks, { type: recorder.mimeType })));
                await new Promise(resolve => { audio.onended = audio.onerror = resolve; audio.play().catch(resolve); });
                hint.textContent = original;
            } catch {
                hint.textContent = 'Не удалось включить микрофон';
            } finally {
                button.disabled = false;
            }
        }

        async function soundCheck() {
            const context = new AudioContext();
            const oscillator = context.createOscillator();
            const gain = context.createGain();
            gain.gain.value = 0.2;
            oscillator.frequency.value = 440;
            oscillator.connect(gain).connect(context.destination);
            oscillator.start();
            await sleep(700);
            oscillator.stop();
            await context.close();
        }

        function setup() {
            const onClick = e => {
                const action = e.target.closest('[data-action]')?.dataset.action;
                const channelId = Number(e.target.closest('[data-channel]')?.dataset.channel);
                if (action === 'join') join(channelId);
                else if (action === 'leave') leave(false);
                else if (action === 'mute') toggleMute();
                else if (action === 'screen') toggleScreen();
                else if (action === 'settings') openSettings();
            };
            $('audioChannelsList').onclick = onClick;
            $('mobileAudioChannelsList').onclick = onClick;

            const narrow = matchMedia('(max-width: 900px)');
            const updateMobile = () => { $('mobileAudioBtn').style.display = narrow.matches ? '' : 'none'; };
            narrow.onchange = updateMobile;
            updateMobile();
            $('mobileAudioBtn').onclick = () => $('audioChannelsModal').classList.add('active');

            $('createAudioChannelBtn').onclick = () => {
                const group = currentGroup();
                if (!group || !group.isMember) return showError('Создавать каналы могут только участники группы');
                $('audioChannelName').value = '';
                $('audioChannelDescription').value = '';
                show($('createAudioChannelModal'), true);
            };
            $('createAudioChannelForm').onsubmit = async e => {
                e.preventDefault();
                const result = await api('POST', `api/Groups/${currentGroup().id}/channels`, {
                    name: $('audioChannelName').value.trim(),
                    description: $('audioChannelDescription').value.trim() || null
                });
                if (!result.ok) return showError(errorText(result, 'Не удалось создать канал'));
                show($('createAudioChannelModal'), false);
                await reload();
            };

            document.querySelectorAll('.hotkey-btn').forEach(button => {
                button.onclick = () => {
                    readSettings();
                    capturing = button.dataset.hotkey;
                    fillSettings();
                };
            });
            window.addEventListener('keydown', captureKey, true);
            pageCleanup.push(() => window.removeEventListener('keydown', captureKey, true));
            AUDIO_CHECKBOXES.concat('deepFilterLimit').forEach(key => { $(key).oninput = updateDenoiser; });
            $('applyAudioSettingsBtn').onclick = applySettings;
            $('audioSettingsCancelBtn').onclick = () => show($('audioSettingsModal'), false);
            $('micCheckBtn').onclick = micCheck;
            $('soundCheckBtn').onclick = soundCheck;
            $('sfxBan').onchange = async () => {
                const result = await api('PUT', `api/Groups/${currentGroup().id}/settings`, { sfxBan: $('sfxBan').checked });
                if (!result.ok) showError(errorText(result, 'Не удалось сохранить настройку'));
            };

            // Рация: клавиша окна и глобальные клавиши с нативной стороны.
            const windowKey = pressed => e => {
                if (!capturing && state() && e.keyCode && e.keyCode === audioSettings().pttKey) setPtt(pressed);
            };
            const down = windowKey(true);
            const up = windowKey(false);
            window.addEventListener('keydown', down);
            window.addEventListener('keyup', up);
            pageCleanup.push(() => { window.removeEventListener('keydown', down); window.removeEventListener('keyup', up); });
            AppPages.onHotkey = (kind, pressed) => {
                if (kind === 'ptt') setPtt(pressed);
                else if (kind === 'mute' && pressed) toggleMute();
            };
            pageCleanup.push(() => { AppPages.onHotkey = null; });
        }

        return { setup, render, leave };
    }

    // ---- Страница группы ----

    function showError(message) {
        $('errorModalMessage').textContent = message;
        show($('errorModal'), true);
    }

    function membersHtml(members) {
        return members.map(m => `<div class="member"><span class="status-dot${m.online ? ' online' : ''}" title="${m.online ? 'В сети' : 'Не в сети'}"></span>
            <span>${esc(m.nickName)}</span>${m.isOwner ? '<span class="owner-mark" title="Владелец">★ владелец</span>' : ''}</div>`).join('');
    }

    function messageHtml(m) {
        const time = new Date(m.sentAt).toLocaleTimeString([], { hour: '2-digit', minute: '2-digit' });
        // Стикер - только одна из своих картинок, чужой адрес не подставляется.
        const body = STICKERS.includes(m.sticker)
            ? `<img class="message__sticker" src="${m.sticker}" alt="Стикер">`
            : `<div class="message__text">${esc(m.text)}</div>`;
        return `<div class="message"><span class="message__author">${esc(m.author)}</span><span class="message__time">${time}</span>${body}</div>`;
    }

    pages.group = async () => {
        const id = Number(new URLSearchParams(location.search).get('id'));
        let group = null;
        let lastMessageId = 0;
        let pollingMessages = false;
        const voice = voiceSection(() => group, () => loadGroup());

        async function loadGroup() {
            const result = await api('GET', `api/Groups/${id}`);
            if (!result.ok) {
                if (!group) showError(errorText(result, 'Группа не найдена'));
                return;
            }
            const wasMember = group && group.isMember;
            group = result.data;
            $('groupName').textContent = group.name;
            $('groupDescription').textContent = group.description;
            show($('loadingContent'), false);
            show($('groupContent'), true);
            $('joinGroupBtn').style.display = group.isMember ? 'none' : '';
            $('inviteBtn').style.display = group.isMember ? '' : 'none';
            $('inviteCard').hidden = !group.isMember;
            $('noticeBtn').hidden = !group.isOwner;
            $('sfxBanOption').hidden = !group.isOwner;
            setHtml($('membersList'), membersHtml(group.members));
            if (!group.isMember)
                setHtml($('messagesContainer'), '<p style="color: var(--text-secondary); text-align: center;">Вступите в группу, чтобы читать чат и писать в него</p>');
            else if (!wasMember) pollMessages();
            voice.render();
        }

        async function pollMessages() {
            if (!group || !group.isMember || pollingMessages) return;
            pollingMessages = true;
            try {
                const result = await api('GET', `api/Groups/${id}/messages?after=${lastMessageId}`);
                if (!result.ok) return;
                const container = $('messagesContainer');
                if (lastMessageId === 0) {
                    renderedHtml.delete(container);
                    container.innerHTML = '<p class="messages-empty" style="color: var(--text-secondary); text-align: center;">Сообщений пока нет</p>';
                }
                for (const message of result.data) {
                    container.querySelector('.messages-empty')?.remove();
                    container.insertAdjacentHTML('beforeend', messageHtml(message));
                    lastMessageId = message.id;
                }
                if (result.data.length) container.scrollTop = container.scrollHeight;
            } finally {
                pollingMessages = false;
            }
        }

        async function send(body) {
            const result = await api('POST', `api/Groups/${id}/messages`, body);
            if (!result.ok) showError(errorText(result, 'Сообщение не отправлено'));
            await pollMessages();
        }

        async function join(password) {
            const result = await api('POST', `api/Groups/${id}/join`, { password });
            show($('joinGroupModal'), false);
            if (result.ok) await loadGroup();
            else if (result.status === 401) go('login');
            else showError(errorText(result, 'Неверный пароль группы'));
        }

        $('errorModalCloseBtn').onclick = () => {
            show($('errorModal'), false);
            if (!group) go('groups');
        };

        $('joinGroupBtn').onclick = () => {
            if (!me) return go('login');
            if (!group.hasPassword) return join(null);
            $('groupPasswordInput').value = '';
            show($('joinGroupModal'), true);
        };
        $('joinGroupForm').onsubmit = e => {
            e.preventDefault();
            join($('groupPasswordInput').value || null);
        };

        $('messageForm').onsubmit = e => {
            e.preventDefault();
            const text = $('messageInput').value.trim();
            if (!text) return;
            $('messageInput').value = '';
            send({ text });
        };
        $('stickerButton').onclick = () => {
            const open = document.querySelector('.sticker-picker');
            if (open) return open.remove();
            const picker = document.createElement('div');
            picker.className = 'sticker-picker';
            picker.innerHTML = STICKERS.map(src => `<img src="${src}" alt="Стикер" data-sticker="${src}">`).join('');
            picker.onclick = e => {
                if (!e.target.dataset.sticker) return;
                picker.remove();
                send({ sticker: e.target.dataset.sticker });
            };
            $('messageForm').parentElement.appendChild(picker);
        };

        // Приглашения
        const openInvite = () => {
            $('inviteLinkField').value = group.inviteUrl;
            $('inviteLinkNote').textContent = '';
            $('inviteNickError').textContent = '';
            $('inviteNick').value = '';
            show($('inviteModal'), true);
        };
        $('inviteBtn').onclick = openInvite;
        $('inviteCardBtn').onclick = openInvite;
        $('inviteCloseBtn').onclick = () => show($('inviteModal'), false);
        $('inviteCopyBtn').onclick = async () => {
            try {
                await navigator.clipboard.writeText(group.inviteUrl);
            } catch {
                $('inviteLinkField').select();
                document.execCommand('copy');
            }
            $('inviteLinkNote').textContent = 'Ссылка скопирована';
        };
        $('inviteForm').onsubmit = async e => {
            e.preventDefault();
            const nickName = $('inviteNick').value.trim();
            $('inviteNickError').textContent = '';
            const result = await api('POST', `api/Groups/${id}/invites`, { nickName });
            if (result.ok) {
                $('inviteNick').value = '';
                $('inviteLinkNote').textContent = `Приглашение отправлено: ${nickName}`;
            } else {
                $('inviteNickError').textContent = result.status === 404 ? 'Пользователь не найден' : errorText(result, 'Не удалось пригласить');
            }
        };

        // Уведомления участникам (только владелец)
        const noticeBoxes = () => [...$('noticeMembers').querySelectorAll('input[type=checkbox]')];
        $('noticeBtn').onclick = () => {
            $('noticeMembers').innerHTML = group.members.filter(m => m.id !== me.id)
                .map(m => `<label><input type="checkbox" value="${m.id}"> ${esc(m.nickName)}</label>`).join('')
                || '<p style="color: var(--text-secondary);">В группе пока никого, кроме вас</p>';
            $('noticeText').value = '';
            $('noticeCounter').textContent = '0 / 500';
            $('noticeAll').checked = false;
            $('noticeError').textContent = '';
            show($('noticeModal'), true);
        };
        $('noticeText').oninput = () => { $('noticeCounter').textContent = `${$('noticeText').value.length} / 500`; };
        $('noticeAll').onchange = () => noticeBoxes().forEach(box => { box.checked = $('noticeAll').checked; });
        $('noticeCloseBtn').onclick = () => show($('noticeModal'), false);
        $('noticeForm').onsubmit = async e => {
            e.preventDefault();
            const text = $('noticeText').value.trim();
            const userIds = noticeBoxes().filter(box => box.checked).map(box => Number(box.value));
            if (!text) return void ($('noticeError').textContent = 'Введите текст уведомления');
            if (!userIds.length) return void ($('noticeError').textContent = 'Выберите хотя бы одного участника');
            const result = await api('POST', `api/Groups/${id}/notices`, { text, userIds });
            if (result.ok) show($('noticeModal'), false);
            else $('noticeError').textContent = errorText(result, 'Не удалось отправить уведомление');
        };

        voice.setup();
        pageCleanup.push(() => voice.leave(true));
        every(3000, loadGroup);
        every(2000, pollMessages);
        await loadGroup();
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

        /** Глобальная клавиша (GlobalHotkeys): kind - "ptt" или "mute". */
        hotkey(kind, pressed) {
            if (AppPages.onHotkey) AppPages.onHotkey(kind, pressed);
        },

        /** Текущее голосовое подключение или null. */
        voice: null,
        onHotkey: null
    };

    window.toggleVideoOverlay = () => $('videoOverlay').classList.toggle('hidden');
})();
