// Stand-in for the Windows layer of MAUI Essentials' SecureStorage, which plain net10.0 lacks (it
// throws NotImplementedInReferenceAssemblyException). Values are kept in a file in the user's
// application-data folder, readable by that user only; Windows would protect them with DPAPI.
// MainThread needs no class here: the host stand-in hands it the UI thread directly.
using System.Text.Json;

namespace Microsoft.Maui.Storage;

sealed class FileSecureStorage : ISecureStorage
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "AudioChat.App", "secure-storage.json");

    readonly object _lock = new();

    public Task<string?> GetAsync(string key)
    {
        lock (_lock)
            return Task.FromResult(Load().GetValueOrDefault(key));
    }

    public Task SetAsync(string key, string value)
    {
        lock (_lock)
        {
            var values = Load();
            values[key] = value;
            Save(values);
        }
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (_lock)
        {
            var values = Load();
            if (!values.Remove(key)) return false;
            Save(values);
            return true;
        }
    }

    public void RemoveAll()
    {
        lock (_lock)
            Save(new Dictionary<string, string?>());
    }

    static Dictionary<string, string?> Load() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(FilePath)) ?? new()
        : new();

    static void Save(Dictionary<string, string?> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
