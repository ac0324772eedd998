/*
 * Checks a JSON update manifest for a newer release and downloads the installer it names.
 * CheckForUpdateAsync takes the manifest URL from the database setting or the built-in default,
 * fetches it with a cache-busting query, and returns the parsed manifest only when its version is
 * newer than the running assembly; every failure on the way becomes null. DownloadInstallerAsync
 * streams the download URL into a temp folder, reports progress, and returns the final installer
 * path. Both methods share one HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObsaRex.Database;

namespace ObsaRex.Services;

/// <summary>
/// Manifest shape read by CheckForUpdateAsync, where keys are matched case-insensitively; a key
/// missing from the JSON keeps the default set here.
/// </summary>
public class AppUpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "--silent" when the manifest omits it; nothing in this class reads it.
    /// </summary>
    [JsonPropertyName("silentArgs")]
    public string SilentArgs { get; set; } = "--silent";
}

public static class AppUpdateService
{
    public const string DefaultManifestUrl = "https://library.example/app-update.json";

    /// <summary>
    /// One client serves both manifest checks and installer downloads, and the 15-minute timeout
    /// applies to every request sent through it.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(15)
    };

    public static Version GetCurrentVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
    }

    public static string GetManifestUrl(VelvivioDatabase database)
    {
        // A null database or a blank setting falls through to the default; a set value is trimmed.
        var fromSettings = database?.GetSetting("AppUpdateManifestUrl");
        if (!string.IsNullOrWhiteSpace(fromSettings))
        {
            return fromSettings.Trim();
        }

        return DefaultManifestUrl;
    }

    public static async Task<AppUpdateInfo?> CheckForUpdateAsync(
        VelvivioDatabase database,
        CancellationToken cancellationToken = default)
    {
        var manifestUrl = GetManifestUrl(database);

        try
        {
            // A t=<unix seconds> parameter makes each request URL distinct so caches return a
            // fresh manifest; "&" is used when the URL already has a query, so "...json?ch=beta"
            // becomes "...json?ch=beta&t=123".
            var cacheBust = manifestUrl.Contains('?') ? "&" : "?";
            var urlWithBust = $"{manifestUrl}{cacheBust}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            using var response = await _httpClient.GetAsync(urlWithBust, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var info = JsonSerializer.Deserialize<AppUpdateInfo>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A manifest without a version or a download URL counts as no update.
            if (info == null || string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.DownloadUrl))
            {
                return null;
            }

            // A leading "v" or "V" is stripped, so "v2.1.0" parses as 2.1.0; anything
            // Version.TryParse rejects counts as no update.
            if (!Version.TryParse(info.Version.Trim().TrimStart('v', 'V'), out var serverVersion))
            {
                return null;
            }

            var currentVersion = GetCurrentVersion();
            // Compare normalized versions (some manifests use 4-part versions while local run may differ).
            var normalizedServer = new Version(
                serverVersion.Major,
                Math.Max(0, serverVersion.Minor),
                Math.Max(0, serverVersion.Build));
            var normalizedCurrent = new Version(
                currentVersion.Major,
                Math.Max(0, currentVersion.Minor),
                Math.Max(0, currentVersion.Build));

            return normalizedServer > normalizedCurrent ? info : null;
        }
        catch
        {
            // Network errors, timeouts, bad JSON and cancellation all land here, so a caller gets
            // null both for "up to date" and for "check failed".
            return null;
        }
    }

    public static async Task<string?> DownloadInstallerAsync(
        string downloadUrl,
        IProgress<(long Downloaded, long? Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Installers go into a fixed subfolder of the user's temp directory; CreateDirectory does
        // nothing if it already exists.
        var localFolder = Path.Combine(Path.GetTempPath(), "MaktabaIlmOAdab_Update");
        Directory.CreateDirectory(localFolder);

        var fileName = "Maktaba_Ilm_o_Adab_Setup.exe";
        // The name comes from the URL path only when it ends in .exe, e.g. ".../Setup-2.1.exe?x=1"
        // gives "Setup-2.1.exe"; a URL that fails to parse or has no .exe name keeps the default.
        try
        {
            var uri = new Uri(downloadUrl);
            var fromUrl = Path.GetFileName(uri.LocalPath);
            if (!string.IsNullOrWhiteSpace(fromUrl) && fromUrl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fromUrl;
            }
        }
        catch
        {
            // Keep default installer name when URL has no filename.
        }

        var targetPath = Path.Combine(localFolder, fileName);
        // Data is written to a ".part" file first, so a file appears at targetPath only after the
        // whole body has been read.
        var partPath = targetPath + ".part";

        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // Unlike the manifest check, failures here reach the caller: a non-success status throws
        // HttpRequestException.
        response.EnsureSuccessStatusCode();

        // Null when the server sends no Content-Length, so progress reports then carry a null
        // total.
        var totalBytes = response.Content.Headers.ContentLength;
        await using var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var localStream = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        var buffer = new byte[81920];
        long totalRead = 0;
        int read;
        while ((read = await remoteStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
        {
            await localStream.WriteAsync(buffer, 0, read, cancellationToken);
            totalRead += read;
            progress?.Report((totalRead, totalBytes));
        }
        // Closed explicitly so the file handle is released before File.Move; the await using
        // disposes it again at scope end, which is harmless.
        await localStream.DisposeAsync();

        // An installer left from an earlier download is replaced, since File.Move fails when the
        // destination exists.
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }

        File.Move(partPath, targetPath);
        return targetPath;
    }
}
