using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace BrivaVio.Services;

public sealed record SelfUpdateInfo(string Version, string Notes, string DownloadUrl);

/// <summary>
/// Обновление самой программы: манифест на сайте, скачивание нового exe и перезапуск.
/// </summary>
public static class SelfUpdateService
{
    private const string ManifestUrl = "https://vendor.example/brivavio/update.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Returns the manifest's info when its version is newer than this assembly's, else null.
    /// Errors propagate; the caller logs them.
    /// </summary>
    public static async Task<SelfUpdateInfo?> CheckAsync()
    {
        var json = await Http.GetStringAsync(ManifestUrl);
        return ParseManifest(json, typeof(SelfUpdateService).Assembly.GetName().Version ?? new Version(0, 0));
    }

    /// <summary>
    /// The manifest is {"version":"1.2.0","notes":"…","url":"https://…/BrivaVio.exe"}. Missing
    /// parts count as zero, so "1.2" equals "1.2.0.0".
    /// </summary>
    internal static SelfUpdateInfo? ParseManifest(string json, Version current)
    {
        using var doc = JsonDocument.Parse(json);
        string Get(string key) =>
            doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        if (!System.Version.TryParse(Get("version"), out var latest)) return null;
        return Normalize(latest) > Normalize(current) ? new SelfUpdateInfo(Get("version"), Get("notes"), Get("url")) : null;
    }

    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Downloads into a BrivaVio-update folder under the temp folder, reporting a percentage when
    /// the length is known. Returns the file's path, or null on any failure, which is logged.
    /// </summary>
    public static async Task<string?> DownloadAsync(SelfUpdateInfo info, IProgress<double>? progress)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "BrivaVio-update");
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, "BrivaVio.exe");
            using var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0L;
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var file = File.Create(target))
            {
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    copied += read;
                    if (total > 0) progress?.Report(copied * 100.0 / total);
                }
            }
            LogHub.Write($"Обновление {info.Version} скачано: {target}");
            return target;
        }
        catch (Exception ex)
        {
            LogHub.Write("Ошибка скачивания обновления: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A running exe cannot replace itself, so a hidden .cmd waits for this process to exit,
    /// moves the new exe over it, starts it and deletes itself.
    /// </summary>
    public static bool ApplyAndRestart(string newExe)
    {
        try
        {
            var current = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(current))
            {
                LogHub.Write("Обновление: путь к программе неизвестен.");
                return false;
            }
            var pid = Environment.ProcessId;
            var script = Path.Combine(Path.GetTempPath(), $"brivavio-update-{pid}.cmd");
            File.WriteAllText(script, string.Join("\r\n",
                "@echo off",
                "chcp 65001 >nul",
                ":wait",
                $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul",
                "if not errorlevel 1 (",
                "    timeout /t 1 /nobreak >nul",
                "    goto wait",
                ")",
                $"move /y \"{newExe}\" \"{current}\" >nul",
                $"start \"\" \"{current}\"",
                "del \"%~f0\""));
            Process.Start(new ProcessStartInfo(script) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
            LogHub.Write("Обновление: программа перезапустится после замены файла.");
            return true;
        }
        catch (Exception ex)
        {
            LogHub.Write("Обновление: не удалось применить — " + ex.Message);
            return false;
        }
    }
}
