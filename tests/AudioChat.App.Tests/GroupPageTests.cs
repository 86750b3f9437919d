/*
 * Drives the group page in the app's browser view while extra users act through HttpClient
 * instances from AppFixture, and checks that each side sees what the other did. The tests cover
 * joining open and password groups, chat in both directions with text and stickers, invitations by
 * link, by nick and by toast, and owner notices. Page actions are clicks and form submits. Server
 * state is checked by polling the peers' API endpoints with AppFixture.WaitForAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace AudioChat.App.Tests;

/// <summary>Membership, chat, invitations and notices on the group page; the second user goes through the server API.</summary>
[Collection("App")]
public class GroupPageTests(AppFixture app)
{
    [Fact]
    public async Task JoinPublicAndPasswordGroups()
    {
        // The owner is a separate client, so the signed-in app user starts out as a non-member of
        // both groups.
        var (owner, _, _) = await app.NewClientAsync();
        var publicGroup = await AppFixture.CreateGroupAsync(owner);
        // Passing a password makes this the group that asks for one on join; "secret" is the value
        // that later succeeds.
        var passwordGroup = await AppFixture.CreateGroupAsync(owner, "secret");
        var nickName = await app.SignInAsync();

        await app.OpenAsync($"group?id={publicGroup}", "group");
        // A non-member sees the join prompt in the message area where messages would otherwise be.
        await app.WaitForTextAsync("#messagesContainer", "Вступите");
        await app.Page.ClickAsync("#joinGroupBtn");
        await app.WaitForTextAsync("#membersList", nickName);
        // After joining, an ordinary member sees neither the join button nor the owner-only notice
        // button.
        Assert.False(await app.VisibleAsync("joinGroupBtn"));
        Assert.False(await app.VisibleAsync("noticeBtn"));

        await app.OpenAsync($"group?id={passwordGroup}", "group");
        await app.Page.ClickAsync("#joinGroupBtn");
        // A password group opens a modal instead of joining on the first click.
        Assert.True(await app.VisibleAsync("joinGroupModal"));
        await app.SubmitAsync("joinGroupForm", ("groupPasswordInput", "wrong"));
        await app.WaitForTextAsync("#errorModalMessage", "Неверный пароль");
        Assert.True(await app.VisibleAsync("errorModal"));
        // A wrong password must leave the user out of the member list.
        Assert.DoesNotContain(nickName, await app.TextAsync("#membersList"));

        // The error modal is closed first so that the join button can be clicked again.
        await app.Page.ClickAsync("#errorModalCloseBtn");
        await app.Page.ClickAsync("#joinGroupBtn");
        await app.SubmitAsync("joinGroupForm", ("groupPasswordInput", "secret"));
        await app.WaitForTextAsync("#membersList", nickName);

        // A group id that does not exist must show the not-found error.
        await app.OpenAsync("group?id=999999", "group");
        await app.WaitForTextAsync("#errorModalMessage", "не найдена");
    }

    [Fact]
    public async Task ChatBothWaysWithTextAndSticker()
    {
        // The app user owns the group and the peer is a member, so messages from either side
        // should reach the other.
        var (groupId, peer, peerNick) = await app.OwnGroupWithPeerAsync();
        var messages = $"api/Groups/{groupId}/messages";

        // This whitespace-only message must not be stored: the count of 2 below covers only the
        // text and the sticker.
        await app.SubmitAsync("messageForm", ("messageInput", "   "));
        await app.SubmitAsync("messageForm", ("messageInput", "Привет из окна"));
        // Arrival is confirmed on the peer's side through the messages API, not on the page.
        await AppFixture.WaitForAsync(peer, messages, m => m.GetProperty("text").GetString() == "Привет из окна");
        await app.Page.ClickAsync("#stickerButton");
        // The data-sticker path is the value the server stores, as the next check shows.
        await app.Page.ClickAsync(".sticker-picker img[data-sticker='images/mascot-party.webp']");
        await AppFixture.WaitForAsync(peer, messages, m => m.GetProperty("sticker").GetString() == "images/mascot-party.webp");
        Assert.Equal(2, (await peer.GetFromJsonAsync<JsonElement>(messages)).GetArrayLength());

        (await peer.PostAsJsonAsync(messages, new { text = "Ответ по API" })).EnsureSuccessStatusCode();
        (await peer.PostAsJsonAsync(messages, new { sticker = "images/mascot-joy.webp" })).EnsureSuccessStatusCode();
        await app.WaitForTextAsync("#messagesContainer", "Ответ по API");
        await app.Page.WaitForSelectorAsync("#messagesContainer img.message__sticker[src='images/mascot-joy.webp']");
        // Messages from the peer are shown with the sender's nick.
        Assert.Contains(peerNick, await app.TextAsync("#messagesContainer"));
    }

    [Fact]
    public async Task InvitationByNickAndAcceptedFromToast()
    {
        var (groupId, _, _) = await app.OwnGroupWithPeerAsync();
        var (invited, invitedNick, _) = await app.NewClientAsync();

        await app.Page.ClickAsync("#inviteBtn");
        // The invite link field must hold a URL that ends in this group's page path and id.
        Assert.EndsWith($"/group?id={groupId}", await app.Page.EvaluateExpressionAsync<string>("document.getElementById('inviteLinkField').value"));
        await app.Page.ClickAsync("#inviteCopyBtn");
        await app.WaitForTextAsync("#inviteLinkNote", "скопирована");
        // A random six-hex-character suffix gives a nick that no account has, which triggers the
        // not-found error.
        await app.SubmitAsync("inviteForm", ("inviteNick", "nobody-" + Guid.NewGuid().ToString("N")[..6]));
        await app.WaitForTextAsync("#inviteNickError", "не найден");
        await app.SubmitAsync("inviteForm", ("inviteNick", invitedNick));
        await app.WaitForTextAsync("#inviteLinkNote", "отправлено");
        // The invitation must reach the invited user's notifications as type invite, carrying this
        // group's id.
        await AppFixture.WaitForAsync(invited, "api/Notifications", n => n.GetProperty("type").GetString() == "invite" && n.GetProperty("groupId").GetInt32() == groupId);

        // The other way: the app's user gets an invitation as a toast and accepts it.
        var (other, _, _) = await app.NewClientAsync();
        var otherGroup = await AppFixture.CreateGroupAsync(other);
        var me = await app.CallAsync<JsonElement>("ApiRequest", "GET", "api/Auth/me", null);
        // ApiRequest returns the HTTP body as a JSON string, so it is parsed again to read the
        // current user's nick.
        var myNick = JsonDocument.Parse(me.GetProperty("body").GetString()!).RootElement.GetProperty("nickName").GetString();
        (await other.PostAsJsonAsync($"api/Groups/{otherGroup}/invites", new { nickName = myNick })).EnsureSuccessStatusCode();
        // The wait for the toast allows up to 10 seconds.
        await app.Page.WaitForSelectorAsync(".toast[data-type='invite'] [data-action='accept']", new PuppeteerSharp.WaitForSelectorOptions { Timeout = 10000 });
        await app.Page.ClickAsync(".toast[data-type='invite'] [data-action='accept']");
        // Accepting must open the invited group's page, and at the next line it must also have
        // made the user a member.
        await app.Page.WaitForFunctionAsync("id => location.search === '?id=' + id && document.documentElement.dataset.page === 'group'", otherGroup);
        await app.WaitForTextAsync("#membersList", myNick!);
    }

    [Fact]
    public async Task OwnerSendsNoticeAndMembersGetIt()
    {
        var (groupId, peer, peerNick) = await app.OwnGroupWithPeerAsync();
        Assert.True(await app.VisibleAsync("noticeBtn"));
        await app.Page.ClickAsync("#noticeBtn");
        await app.Page.TypeAsync("#noticeText", "Собрание в восемь");
        // The counter counts characters: "Собрание в восемь" is 8 + 1 + 1 + 1 + 6 = 17 characters
        // against a limit of 500.
        Assert.Equal("17 / 500", await app.TextAsync("#noticeCounter"));
        // requestSubmit fires the submit event, so the page's own handler and validation run,
        // which form.submit() would skip.
        await app.Page.EvaluateExpressionAsync("document.getElementById('noticeForm').requestSubmit()");
        // With no recipient chosen, the form does not send and shows an error instead.
        await app.WaitForTextAsync("#noticeError", "Выберите");
        // Choosing all members is enough for the second submit to go through.
        await app.Page.ClickAsync("#noticeAll");
        await app.Page.EvaluateExpressionAsync("document.getElementById('noticeForm').requestSubmit()");
        // The modal closing is the sign that the notice was accepted.
        await app.Page.WaitForFunctionAsync("() => document.getElementById('noticeModal').classList.contains('hidden')");
        var notice = await AppFixture.WaitForAsync(peer, "api/Notifications", n => n.GetProperty("type").GetString() == "notice");
        Assert.Equal("Собрание в восемь", notice.GetProperty("text").GetString());

        // A member's side: a notice from another owner shows as a toast.
        var (other, _, _) = await app.NewClientAsync();
        var otherGroup = await AppFixture.CreateGroupAsync(other);
        // The app user joins through ApiRequest, so the other owner's member list includes them.
        await app.CallAsync<JsonElement>("ApiRequest", "POST", $"api/Groups/{otherGroup}/join", "{}");
        var members = (await other.GetFromJsonAsync<JsonElement>($"api/Groups/{otherGroup}")).GetProperty("members");
        // The notice goes to every member id, so the app user is among the recipients.
        var ids = members.EnumerateArray().Select(m => m.GetProperty("id").GetInt32()).ToArray();
        (await other.PostAsJsonAsync($"api/Groups/{otherGroup}/notices", new { text = "Всем привет", userIds = ids })).EnsureSuccessStatusCode();
        await app.WaitForTextAsync(".toast[data-type='notice']", "Всем привет");
    }
}
