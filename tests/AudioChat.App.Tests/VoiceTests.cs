/*
 * Checks voice channels from three sides: the page, the native AudioBackgroundService with its
 * GlobalHotkeys state, and the server API as a peer client reads it. The helpers create a channel
 * through the page, click a channel's buttons found by data attributes, and read the first
 * channel's participants. Each test starts in a fresh group with a peer, so that group holds only
 * the channel the test creates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AudioChat.App.Services;
using AudioChat.App.WinUI;
using Xunit;

namespace AudioChat.App.Tests;

/// <summary>Voice channels on the group page, as the native side and the server see them.</summary>
[Collection("App")]
public class VoiceTests(AppFixture app)
{
    /// <summary>
    /// Cast to the concrete service so the tests can poll IsRunning, ChannelName and IsMuted.
    /// </summary>
    readonly AudioBackgroundService _audio = (AudioBackgroundService)IPlatformApplication.Current!.Services.GetRequiredService<IAudioBackgroundService>();

    async Task<int> CreateChannelAsync(int groupId, HttpClient client, string name)
    {
        await app.Page.ClickAsync("#createAudioChannelBtn");
        await app.SubmitAsync("createAudioChannelForm", ("audioChannelName", name));
        await app.WaitForTextAsync("#audioChannelsList", name);
        var group = await client.GetFromJsonAsync<JsonElement>($"api/Groups/{groupId}");
        // Single() needs the group to have exactly one channel, which holds because each test uses
        // a new group.
        return group.GetProperty("channels").EnumerateArray().Single().GetProperty("id").GetInt32();
    }

    Task ClickAsync(int channelId, string action) =>
        app.Page.ClickAsync($"#audioChannelsList [data-channel='{channelId}'] [data-action='{action}']");

    async Task<JsonElement[]> ParticipantsAsync(HttpClient client, int groupId) =>
        (await client.GetFromJsonAsync<JsonElement>($"api/Groups/{groupId}")).GetProperty("channels")[0]
            .GetProperty("participants").EnumerateArray().ToArray();

    [Fact]
    public async Task JoinMuteAndLeave()
    {
        var (groupId, peer, peerNick) = await app.OwnGroupWithPeerAsync();
        var channelId = await CreateChannelAsync(groupId, peer, "Болталка");
        (await peer.PostAsync($"api/Channels/{channelId}/join", null)).EnsureSuccessStatusCode();

        await ClickAsync(channelId, "join");
        // Joining must start native audio for this channel and register the global hotkeys.
        await AppFixture.WaitUntil(() => _audio.IsRunning && _audio.ChannelName == "Болталка" && GlobalHotkeys.Keys != null);
        // The signal's data field is itself a JSON string; it is parsed to find the offer, whose
        // SDP must contain an audio section.
        var offer = await AppFixture.WaitForAsync(peer, $"api/Channels/{channelId}/signals",
            s => JsonDocument.Parse(s.GetProperty("data").GetString()!).RootElement.GetProperty("type").GetString() == "offer");
        Assert.Contains("m=audio", JsonDocument.Parse(offer.GetProperty("data").GetString()!).RootElement.GetProperty("sdp").GetString());
        await app.WaitForTextAsync("#audioParticipantsList", peerNick);
        await app.WaitForTextAsync("#voiceNowCount", "2 в голосе");

        (await peer.PostAsync($"api/Channels/{channelId}/leave", null)).EnsureSuccessStatusCode();
        // When the peer leaves through the API, the page must update both the count and the list.
        await app.WaitForTextAsync("#voiceNowCount", "1 в голосе");
        Assert.DoesNotContain(peerNick, await app.TextAsync("#audioParticipantsList"));

        await ClickAsync(channelId, "mute");
        await AppFixture.WaitUntil(() => _audio.IsMuted);
        await app.WaitForTextAsync("#audioParticipantsList", "🔇");
        // Muting shows on the page and is stored on the server as the participant's muted flag.
        Assert.True((await ParticipantsAsync(peer, groupId)).Single().GetProperty("muted").GetBoolean());

        await ClickAsync(channelId, "leave");
        // Leaving must stop the audio service and clear the hotkeys; the server then lists no
        // participants.
        await AppFixture.WaitUntil(() => !_audio.IsRunning && GlobalHotkeys.Keys == null);
        Assert.Empty(await ParticipantsAsync(peer, groupId));
    }

    [Fact]
    public async Task PushToTalkOpensTheMicrophoneOnlyWhileHeld()
    {
        var (groupId, peer, _) = await app.OwnGroupWithPeerAsync();
        var channelId = await CreateChannelAsync(groupId, peer, "Рация");

        await app.Page.ClickAsync("#audioChannelsList [data-action='settings']");
        await app.Page.ClickAsync(".hotkey-btn[data-hotkey='pttKey']");
        await app.Page.Keyboard.PressAsync("KeyV");
        Assert.Equal("V", await app.TextAsync(".hotkey-btn[data-hotkey='pttKey']"));
        await app.Page.ClickAsync(".hotkey-btn[data-hotkey='muteKey']");
        await app.Page.Keyboard.PressAsync("KeyV");
        // The mute key may not be the same as the push-to-talk key, and the rejected choice leaves
        // it unset.
        await app.WaitForTextAsync("#hotkeyError", "различаться");
        Assert.Equal("Не задана", await app.TextAsync(".hotkey-btn[data-hotkey='muteKey']"));
        await app.Page.ClickAsync("#pushToTalk");
        await app.Page.ClickAsync("#applyAudioSettingsBtn");
        await app.WaitForTextAsync("#audioSettingsStatus", "Настройки применены");
        await app.Page.ClickAsync("#audioSettingsCancelBtn");

        await ClickAsync(channelId, "join");
        // The registered key pair must hold the push-to-talk key chosen above and the unset mute
        // key.
        await AppFixture.WaitUntil(() => GlobalHotkeys.Keys == (86, 0));
        // Whether the microphone track is enabled shows whether audio is being sent.
        const string live = "AppPages.voice.stream.getAudioTracks()[0].enabled";
        Assert.False(await app.Page.EvaluateExpressionAsync<bool>(live));

        // This call goes through the hotkey path, pressing and then releasing push-to-talk.
        await app.Page.EvaluateExpressionAsync("AppPages.hotkey('ptt', true)");
        Assert.True(await app.Page.EvaluateExpressionAsync<bool>(live));
        await app.Page.EvaluateExpressionAsync("AppPages.hotkey('ptt', false)");
        Assert.False(await app.Page.EvaluateExpressionAsync<bool>(live));

        // Holding the key in the page itself must also open the microphone, and only until the key
        // is released.
        await app.Page.Keyboard.DownAsync("KeyV");
        Assert.True(await app.Page.EvaluateExpressionAsync<bool>(live));
        await app.Page.Keyboard.UpAsync("KeyV");
        Assert.False(await app.Page.EvaluateExpressionAsync<bool>(live));

        await ClickAsync(channelId, "leave");
        // The saved settings are removed so that push-to-talk does not carry over into later tests
        // that share the app.
        await app.Page.EvaluateExpressionAsync("localStorage.removeItem('audioSettings')");
    }
}
