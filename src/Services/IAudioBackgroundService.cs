/*
 * Contract for a background audio session tied to a channel name, with mute updates and
 * asynchronous microphone-permission checks and requests.
 */
using System.Threading.Tasks;

namespace AudioChat.App.Services;

public interface IAudioBackgroundService
{
    void StartService(string channelName, bool isMuted);
    void StopService();
    void UpdateMuteState(bool isMuted);
    Task<bool> RequestMicrophonePermissionAsync();
    Task<bool> CheckMicrophonePermissionAsync();
}
