// Stand-in for the AudioChat server, which is not to be had: an in-memory ASP.NET Core minimal API with
// the endpoints the client calls and nothing else. Every answer is computed from what clients sent it.
// Settings (command line, environment or appsettings): Urls (default http://localhost:5080),
// AccessTokenLifetime (00:15:00), AdminNickName (admin), PageSize (12), DownloadsPath (downloads).
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

namespace AudioChat.Server;

public static class AudioChatServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://localhost:5080");
        var state = new State(
            builder.Configuration.GetValue("AccessTokenLifetime", TimeSpan.FromMinutes(15)),
            builder.Configuration["AdminNickName"] ?? "admin");
        var pageSize = builder.Configuration.GetValue("PageSize", 12);
        var app = builder.Build();

        var downloads = Path.GetFullPath(builder.Configuration["DownloadsPath"] ?? "downloads");
        Directory.CreateDirectory(downloads);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(downloads),
            RequestPath = "/downloads",
            ServeUnknownFileTypes = true,
        });

        // Every request marks its user as seen: that is what "online" and the admin's count read.
        app.Use(async (context, next) =>
        {
            lock (state) state.Authenticate(context);
            await next();
        });

        MapAuth(app, state);
        MapGroups(app, state, pageSize);
        MapChannels(app, state);
        MapNotifications(app, state);
        return app;
    }

    static void MapAuth(WebApplication app, State state)
    {
        var auth = app.MapGroup("api/Auth");

        auth.MapPost("register", (HttpContext context, RegisterRequest request) =>
        {
            var errors = new Dictionary<string, string>();
            var nickName = request.NickName?.Trim() ?? string.Empty;
            if (nickName.Length is < 1 or > 30) errors["nickName"] = "Никнейм: от 1 до 30 символов";
            if ((request.Password ?? string.Empty).Length < 6) errors["password"] = "Пароль: не меньше 6 символов";
            if (!string.IsNullOrEmpty(request.Email) && !request.Email.Contains('@')) errors["email"] = "Некорректный email";
            if (errors.Count > 0) return Results.BadRequest(new { errors });
            lock (state)
            {
                if (state.FindUser(nickName) != null)
                    return Results.Conflict(new { error = "Этот никнейм уже занят" });
                var user = state.AddUser(nickName, request.Password, request.Email);
                return state.SignIn(context, user);
            }
        });

        auth.MapPost("login", (HttpContext context, LoginRequest request) =>
        {
            lock (state)
            {
                var user = state.FindUser(request.NickName ?? string.Empty);
                if (user?.PasswordHash is null || !user.PasswordHash.SequenceEqual(Hash(request.Password ?? string.Empty, user.Salt)))
                    return Results.Json(new { error = "Неверный никнейм или пароль" }, statusCode: 401);
                return state.SignIn(context, user);
            }
        });

        auth.MapPost("guest", (HttpContext context) =>
        {
            lock (state)
            {
                string nickName;
                do nickName = "Гость-" + RandomNumberGenerator.GetInt32(1000, 10000);
                while (state.FindUser(nickName) != null);
                return state.SignIn(context, state.AddUser(nickName, null, null));
            }
        });

        auth.MapPost("refresh", (HttpContext context) =>
        {
            lock (state)
            {
                var token = context.Request.Cookies["refresh_token"];
                if (token is null || !state.RefreshTokens.Remove(token, out var userId))
                    return Results.Json(new { error = "Refresh token not found" }, statusCode: 401);
                return state.SignIn(context, state.Users[userId]);
            }
        });

        auth.MapPost("logout", (HttpContext context) =>
        {
            lock (state)
            {
                if (context.Request.Cookies["refresh_token"] is { } refresh) state.RefreshTokens.Remove(refresh);
                if (State.AccessToken(context) is { } access) state.AccessTokens.Remove(access);
            }
            context.Response.Cookies.Delete("access_token");
            context.Response.Cookies.Delete("refresh_token");
            return Results.Ok(new { });
        });

        auth.MapGet("me", (HttpContext context) =>
            State.CurrentUser(context) is { } user ? Results.Ok(state.Describe(user)) : Results.Unauthorized());

        app.MapGet("api/Admin/stats", (HttpContext context) =>
        {
            if (State.CurrentUser(context) is not { } user) return Results.Unauthorized();
            lock (state)
            {
                if (!state.IsAdmin(user)) return Results.StatusCode(403);
                var since = DateTime.UtcNow - State.OnlineWindow;
                return Results.Ok(new { totalConnections = state.Users.Values.Count(u => u.LastSeen > since), updatedAt = DateTime.UtcNow });
            }
        });
    }

    static void MapGroups(WebApplication app, State state, int pageSize)
    {
        var groups = app.MapGroup("api/Groups");

        groups.MapGet("my", (HttpContext context) =>
        {
            if (State.CurrentUser(context) is not { } user) return Results.Unauthorized();
            lock (state) return Results.Ok(state.Groups.Values.Where(g => g.Members.Contains(user.Id)).Select(Summary).ToList());
        });

        groups.MapGet("", (int? page) =>
        {
            lock (state)
            {
                var totalPages = Math.Max(1, (state.Groups.Count + pageSize - 1) / pageSize);
                var current = Math.Clamp(page ?? 1, 1, totalPages);
                var items = state.Groups.Values.Skip((current - 1) * pageSize).Take(pageSize).Select(Summary).ToList();
                return Results.Ok(new { items, page = current, totalPages });
            }
        });

        groups.MapGet("search", (string? q) =>
        {
            lock (state)
                return Results.Ok(state.Groups.Values
                    .Where(g => !string.IsNullOrWhiteSpace(q) && g.Name.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Select(Summary).ToList());
        });

        groups.MapPost("", (HttpContext context, CreateGroupRequest request) =>
        {
            if (State.CurrentUser(context) is not { } user) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest(new { errors = new { name = "Введите название группы" } });
            lock (state)
            {
                var group = new Group(state.NextId(), request.Name.Trim(), request.Description?.Trim() ?? string.Empty,
                    string.IsNullOrEmpty(request.Password) ? null : request.Password, user.Id);
                group.Members.Add(user.Id);
                state.Groups[group.Id] = group;
                return Results.Created($"/api/Groups/{group.Id}", Summary(group));
            }
        });

        groups.MapGet("{id:int}", (HttpContext context, int id) =>
        {
            var user = State.CurrentUser(context);
            lock (state)
            {
                if (!state.Groups.TryGetValue(id, out var group)) return Results.NotFound(new { error = "Группа не найдена" });
                var since = DateTime.UtcNow - State.OnlineWindow;
                return Results.Ok(new
                {
                    group.Id, group.Name, group.Description, hasPassword = group.Password != null,
                    isMember = user != null && group.Members.Contains(user.Id),
                    isOwner = user?.Id == group.OwnerId,
                    group.SfxBan,
                    inviteUrl = $"{context.Request.Scheme}://{context.Request.Host}/group?id={group.Id}",
                    members = group.Members.Select(m => state.Users[m])
                        .Select(m => new { m.Id, m.NickName, online = m.LastSeen > since, isOwner = m.Id == group.OwnerId }),
                    channels = group.Channels.Select(c => new { c.Id, c.Name, c.Description, participants = Participants(state, c) }),
                });
            }
        });

        groups.MapPost("{id:int}/join", (HttpContext context, int id, JoinRequest? request) =>
            state.AsMember(context, id, allowOutsider: true, (user, group) =>
            {
                if (group.Password != null && group.Password != request?.Password && !group.Members.Contains(user.Id))
                    return Results.Json(new { error = "Неверный пароль группы" }, statusCode: 403);
                group.Members.Add(user.Id);
                return Results.Ok(new { });
            }));

        groups.MapPut("{id:int}/settings", (HttpContext context, int id, SettingsRequest request) =>
            state.AsMember(context, id, false, (user, group) =>
            {
                if (group.OwnerId != user.Id) return Results.StatusCode(403);
                group.SfxBan = request.SfxBan;
                return Results.Ok(new { group.SfxBan });
            }));

        groups.MapGet("{id:int}/messages", (HttpContext context, int id, int? after) =>
            state.AsMember(context, id, false, (_, group) =>
                Results.Ok(group.Messages.Where(m => m.Id > (after ?? 0)).ToList())));

        groups.MapPost("{id:int}/messages", (HttpContext context, int id, MessageRequest request) =>
            state.AsMember(context, id, false, (user, group) =>
            {
                var text = request.Text?.Trim();
                if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(request.Sticker))
                    return Results.BadRequest(new { error = "Пустое сообщение" });
                var message = new Message(state.NextId(), user.NickName, text, request.Sticker, DateTime.UtcNow);
                group.Messages.Add(message);
                return Results.Created($"/api/Groups/{id}/messages", message);
            }));

        groups.MapPost("{id:int}/channels", (HttpContext context, int id, CreateGroupRequest request) =>
            state.AsMember(context, id, false, (_, group) =>
            {
                if (string.IsNullOrWhiteSpace(request.Name))
                    return Results.BadRequest(new { errors = new { name = "Введите название канала" } });
                var channel = new Channel(state.NextId(), group, request.Name.Trim(), request.Description?.Trim() ?? string.Empty);
                group.Channels.Add(channel);
                state.Channels[channel.Id] = channel;
                return Results.Created($"/api/Channels/{channel.Id}", new { channel.Id, channel.Name, channel.Description });
            }));

        groups.MapPost("{id:int}/invites", (HttpContext context, int id, InviteRequest request) =>
            state.AsMember(context, id, false, (user, group) =>
            {
                if (state.FindUser(request.NickName?.Trim() ?? string.Empty) is not { } invited)
                    return Results.NotFound(new { error = "Пользователь не найден" });
                state.Notify(invited, "invite", group, user, null);
                return Results.Ok(new { });
            }));

        groups.MapPost("{id:int}/notices", (HttpContext context, int id, NoticeRequest request) =>
            state.AsMember(context, id, false, (user, group) =>
            {
                if (group.OwnerId != user.Id) return Results.StatusCode(403);
                var text = request.Text?.Trim() ?? string.Empty;
                if (text.Length is < 1 or > 500) return Results.BadRequest(new { error = "Текст: от 1 до 500 символов" });
                var recipients = (request.UserIds ?? []).Where(group.Members.Contains).Distinct().ToList();
                if (recipients.Count == 0) return Results.BadRequest(new { error = "Выберите получателей" });
                foreach (var recipient in recipients) state.Notify(state.Users[recipient], "notice", group, user, text);
                return Results.Ok(new { sent = recipients.Count });
            }));
    }

    static void MapChannels(WebApplication app, State state)
    {
        var channels = app.MapGroup("api/Channels/{id:int}");

        channels.MapPost("join", (HttpContext context, int id) => state.InChannel(context, id, (user, channel) =>
        {
            foreach (var other in state.Channels.Values) other.Participants.Remove(user.Id);
            channel.Participants[user.Id] = false;
            return Results.Ok(Participants(state, channel));
        }));

        channels.MapPost("leave", (HttpContext context, int id) => state.InChannel(context, id, (user, channel) =>
        {
            channel.Participants.Remove(user.Id);
            channel.Mailboxes.Remove(user.Id);
            return Results.Ok(new { });
        }));

        channels.MapPut("mute", (HttpContext context, int id, MuteRequest request) => state.InChannel(context, id, (user, channel) =>
        {
            if (!channel.Participants.ContainsKey(user.Id)) return Results.StatusCode(403);
            channel.Participants[user.Id] = request.Muted;
            return Results.Ok(new { });
        }));

        channels.MapPost("signal", (HttpContext context, int id, SignalRequest request) => state.InChannel(context, id, (user, channel) =>
        {
            if (!channel.Participants.ContainsKey(user.Id) || !channel.Participants.ContainsKey(request.To))
                return Results.NotFound(new { error = "Участник не в канале" });
            if (!channel.Mailboxes.TryGetValue(request.To, out var mailbox)) channel.Mailboxes[request.To] = mailbox = [];
            mailbox.Add(new Signal(user.Id, request.Data));
            return Results.Ok(new { });
        }));

        channels.MapGet("signals", (HttpContext context, int id) => state.InChannel(context, id, (user, channel) =>
            Results.Ok(channel.Mailboxes.Remove(user.Id, out var mailbox) ? mailbox : [])));
    }

    static void MapNotifications(WebApplication app, State state)
    {
        app.MapGet("api/Notifications", (HttpContext context) =>
        {
            if (State.CurrentUser(context) is not { } user) return Results.Unauthorized();
            lock (state)
            {
                var pending = user.Inbox.ToList();
                user.Inbox.Clear();
                return Results.Ok(pending);
            }
        });

        app.MapPost("api/Notifications/{id:int}/accept", (HttpContext context, int id) =>
        {
            if (State.CurrentUser(context) is not { } user) return Results.Unauthorized();
            lock (state)
            {
                if (!user.Received.TryGetValue(id, out var notification)) return Results.NotFound(new { error = "Уведомление не найдено" });
                if (notification.Type == "invite" && state.Groups.TryGetValue(notification.GroupId, out var group))
                    group.Members.Add(user.Id);
                return Results.Ok(new { notification.GroupId });
            }
        });
    }

    static object Summary(Group group) => new
    {
        group.Id, group.Name, group.Description, hasPassword = group.Password != null, memberCount = group.Members.Count,
    };

    static object Participants(State state, Channel channel) => channel.Participants
        .Select(p => new { id = p.Key, nickName = state.Users[p.Key].NickName, muted = p.Value });

    internal static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
