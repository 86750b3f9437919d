namespace AudioChat.App.Services;

/// <summary>
/// Ссылка audiochat://, с которой запустили программу или которую переслал второй экземпляр;
/// страница забирает её через TakePendingLink.
/// </summary>
public static class DeepLinks
{
    static string? _pending;

    /// <summary>
    /// A newer link replaces one that the page has not taken yet.
    /// </summary>
    public static void Set(string link) => Interlocked.Exchange(ref _pending, link);

    /// <summary>
    /// Returns the pending link once, then null until another arrives.
    /// </summary>
    public static string? Take() => Interlocked.Exchange(ref _pending, null);
}
