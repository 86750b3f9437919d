using System.IO.Pipes;

namespace AudioChat.App.Services;

/// <summary>
/// Один экземпляр программы: первый владеет именованным мьютексом и слушает канал,
/// второй пересылает туда свою ссылку и завершается.
/// </summary>
public static class SingleInstance
{
    const string MutexName = "AudioChat.App.SingleInstance";
    const string PipeName = "AudioChat.App.Links";

    /// <summary>
    /// Held for the whole life of the process; releasing it would let a second instance start.
    /// </summary>
    static Mutex? _mutex;

    public static void Start()
    {
        var link = Environment.GetCommandLineArgs().Skip(1)
            .FirstOrDefault(a => a.StartsWith("audiochat:", StringComparison.OrdinalIgnoreCase));

        _mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            if (link != null)
                Forward(link);
            Environment.Exit(0);
        }

        if (link != null)
            DeepLinks.Set(link);
        _ = Task.Run(ListenAsync);
    }

    static void Forward(string link)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(link);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            // Первый экземпляр не отвечает: ссылка теряется, но второй всё равно не запускается.
        }
    }

    static async Task ListenAsync()
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                var link = await reader.ReadLineAsync();
                if (!string.IsNullOrWhiteSpace(link))
                    DeepLinks.Set(link.Trim());
            }
            catch (IOException)
            {
                // A client that drops mid-message is ignored; the next one is awaited.
            }
        }
    }
}
