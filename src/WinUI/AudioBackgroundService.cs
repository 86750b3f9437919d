using System.Runtime.InteropServices;
using AudioChat.App.Services;
using Microsoft.Extensions.Logging;

namespace AudioChat.App.WinUI;

/// <summary>
/// Windows: пока идёт разговор, система не уходит в сон и не гасит сеть (запрос питания),
/// а доступ к микрофону сверяется с параметрами конфиденциальности Windows.
/// </summary>
public class AudioBackgroundService(ILogger<AudioBackgroundService> logger) : IAudioBackgroundService
{
    const string MicrophoneConsentKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    // SetThreadExecutionState flags: keep the system awake until the state is cleared.
    const uint EsContinuous = 0x80000000;
    const uint EsSystemRequired = 0x00000001;

    public bool IsRunning { get; private set; }
    public string? ChannelName { get; private set; }
    public bool IsMuted { get; private set; }

    public void StartService(string channelName, bool isMuted)
    {
        ChannelName = channelName;
        IsMuted = isMuted;
        IsRunning = true;
        if (OperatingSystem.IsWindows())
            SetThreadExecutionState(EsContinuous | EsSystemRequired);
        logger.LogInformation("Audio kept alive for channel {Channel}, muted: {Muted}", channelName, isMuted);
    }

    public void StopService()
    {
        IsRunning = false;
        ChannelName = null;
        if (OperatingSystem.IsWindows())
            SetThreadExecutionState(EsContinuous);
    }

    public void UpdateMuteState(bool isMuted) => IsMuted = isMuted;

    /// <summary>
    /// Windows asks the user itself when the WebView opens the microphone; here only a refusal in the
    /// privacy settings is reported.
    /// </summary>
    public Task<bool> RequestMicrophonePermissionAsync() => CheckMicrophonePermissionAsync();

    public Task<bool> CheckMicrophonePermissionAsync()
    {
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(true);
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MicrophoneConsentKey);
        return Task.FromResult(!string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase));
    }

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint esFlags);
}
