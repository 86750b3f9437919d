/*
 * Checks a server manifest for a newer app version and installs it. CheckAsync fetches the
 * manifest at most once an hour, caches it, and compares its version with the AppVersion assembly
 * metadata. InstallAsync reuses that cached manifest, so it reports no update data until a check
 * has succeeded. An installed build downloads the setup file to the temp folder, checks its
 * SHA-256 against the manifest, starts it silently and quits. A build without the uninstaller file
 * only opens the installer URL.
 */
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;

namespace AudioChat.App.Services;

public record UpdateInfo(string Version, string Notes, bool CanInstall);
public record UpdateResult(bool Ok, string? Message);

/// <summary>
/// Встроенный автообновитель: сверяет версию с сервера и при наличии
/// новой версии и установленном приложении скачивает и запускает
/// тихое обновление.
/// </summary>
public class UpdateService
{
    private const string ManifestPath = "downloads/version.json";
    private const string InstallerPath = "downloads/AudioChat-Setup.exe";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<UpdateService> _logger;
    /// <summary>
    /// The last fetched manifest: null before the first check and after a failed one.
    /// </summary>
    private Manifest? _manifest;
    private DateTime _lastCheckUtc = DateTime.MinValue;
    /// <summary>
    /// Rejects a second download while one is running; it is reset in finally whatever the outcome.
    /// </summary>
    private bool _isInstalling;

    /// <summary>Процент скачивания установщика, 0..100.</summary>
    public int DownloadPercent { get; private set; }

    public UpdateService(IHttpClientFactory httpClientFactory, ILogger<UpdateService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public static Version CurrentVersion
    {
        get
        {
            var value = typeof(UpdateService).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "AppVersion")?.Value;
            // Missing or unparsable metadata yields 0.0, so any manifest version above 0.0 counts
            // as newer.
            return Version.TryParse(value, out var version) ? version : new Version(0, 0);
        }
    }

    /// <summary>
    /// Presence of the uninstaller in the app folder is taken to mean the app was installed by
    /// setup and can update itself.
    /// </summary>
    private static bool IsInstalledBySetup => File.Exists(
        Path.Combine(AppContext.BaseDirectory, "unins000.exe"));

    /// <summary>Проверяет наличие обновления, кэшируя манифест на час.</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        if (!OperatingSystem.IsWindows()) return null;

        // The timestamp is set before the request, so a failed fetch also waits a full hour before
        // the next try.
        if (DateTime.UtcNow - _lastCheckUtc > CheckInterval)
        {
            _lastCheckUtc = DateTime.UtcNow;
            try
            {
                using var client = CreateClient();
                _manifest = await client.GetFromJsonAsync<Manifest>(ManifestPath);
            }
            catch (Exception ex)
            {
                // Сетевые ошибки проверки не критичны: просто без уведомления.
                _logger.LogInformation("Update check failed: {Message}", ex.Message);
                _manifest = null;
            }
        }

        // Versions compare part by part, and a missing part ranks below zero: manifest "1.3.0"
        // beats current 1.2.5, but "1.2" ranks below 1.2.0.
        if (_manifest is null || !Version.TryParse(_manifest.Version, out var latest))
            return null;

        return latest > CurrentVersion
            ? new UpdateInfo(_manifest.Version, _manifest.Notes, IsInstalledBySetup)
            : null;
    }

    /// <summary>
    /// Скачивает установщик и запускает его в тихом режиме. После запуска
    /// закрывает приложение, чтобы установщик заменил файлы.
    /// </summary>
    public async Task<UpdateResult> InstallAsync()
    {
        // Read once into a local so the checks and the download below use the same manifest even
        // if CheckAsync replaces the field meanwhile.
        var manifest = _manifest;
        if (manifest is null || string.IsNullOrEmpty(manifest.Sha256))
            return new UpdateResult(false, "Нет данных об обновлении");

        using var client = CreateClient();
        // InstallerPath is relative and resolves against the base address; a base path without a
        // trailing slash loses its last segment.
        var url = new Uri(client.BaseAddress!, InstallerPath);

        if (!IsInstalledBySetup)
        {
            // Portable-сборка: обновить сам себя нельзя — открываем страницу.
            await Launcher.OpenAsync(url);
            return new UpdateResult(true, "Установщик новой версии открыт в браузере");
        }

        if (_isInstalling) return new UpdateResult(false, "Обновление уже скачивается");
        _isInstalling = true;
        try
        {
            // The version is part of the file name, so a retry of the same version overwrites the
            // earlier download.
            var installer = Path.Combine(Path.GetTempPath(),
                $"AudioChat-Setup-{manifest.Version}.exe");
            await DownloadAsync(client, url, installer, manifest.Size);

            var hash = await ComputeSha256Async(installer);
            // ToHexString returns upper-case hex, hence the case-insensitive comparison with the
            // manifest value.
            if (!string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(installer);
                return new UpdateResult(false,
                    "Файл обновления повреждён или ещё не обновлён на сервере. Попробуйте позже.");
            }

            // The installer is started through the shell with silent switches. The quit is then
            // queued on the main thread so that the app exits and the installer can replace its
            // files.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer,
                "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS")
            {
                UseShellExecute = true
            });
            MainThread.BeginInvokeOnMainThread(
                () => Application.Current?.Quit());
            // Ok with a null message means the installer has started and the app is closing.
            return new UpdateResult(true, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update failed");
            return new UpdateResult(false, "Не удалось скачать обновление. Проверьте подключение к интернету.");
        }
        finally
        {
            _isInstalling = false;
        }
    }

    private async Task DownloadAsync(HttpClient client, Uri url, string path, long expectedSize)
    {
        DownloadPercent = 0;
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // Falls back to the manifest size when the response carries no Content-Length.
        var total = response.Content.Headers.ContentLength ?? expectedSize;
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(path);

        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            received += read;
            // Integer math: 40960 of 163840 bytes gives 25. With no known total, the percent stays
            // at 0.
            if (total > 0) DownloadPercent = (int)(received * 100 / total);
        }
    }

    private static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    private HttpClient CreateClient()
    {
        // Starts from the named client registered under ApiSession's name, which carries the
        // configured base address.
        var client = _httpClientFactory.CreateClient(ApiSession.HttpClientName);

        // Для локальной проверки обновлений можно направить клиент на
        // локально запущенный сервер; в обычной работе переменная не задана.
        if (Uri.TryCreate(Environment.GetEnvironmentVariable("AUDIOCHAT_UPDATE_TEST_URL"), UriKind.Absolute, out var testUrl)
            && testUrl.IsLoopback)
        {
            // Reached only when the variable holds an absolute loopback URL; any other value keeps
            // the configured base address.
            client.BaseAddress = testUrl;
        }

        return client;
    }

    /// <summary>
    /// Filled from the manifest JSON. Sha256 and Size describe the installer and are used by
    /// InstallAsync.
    /// </summary>
    private sealed class Manifest
    {
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string Notes { get; set; }
    }
}
