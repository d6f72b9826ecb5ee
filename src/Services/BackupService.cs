/*
 * Wraps the Windows driver tools pnputil, PowerShell and expand, plus plain file operations, to
 * export and list driver packages, build an offline driver pack, create restore points, install
 * INF files, and download and unpack CAB archives. Most public methods run their blocking work
 * inside Task.Run and return a status string, logging each step through LogHub.Write. RunProcess
 * is the shared helper: it starts a tool, captures stdout and stderr, and treats exit code zero as
 * success. CreateOfflinePackAsync builds the pack in a temporary work folder in a fixed order:
 * list packages, export them all, delete excluded ones, add the running executable, an install
 * script and a readme, then move the result to the target as a folder or a ZIP. Downloads land
 * under DownloadsRoot, where ExpandCabAsync unpacks them and CleanupDownloadsAsync removes old
 * entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaVio.Services;

public static class BackupService
{
    /// <summary>
    /// Recomputed on every access as a "backup" folder under the machine-wide application data
    /// directory, so every export from every user lands in the same tree.
    /// </summary>
    public static string BackupRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BrivaVio", "backup");

    /// <summary>
    /// Returns the fixed success text when pnputil exits with code zero, otherwise the tool's
    /// combined output, so callers compare against the success text rather than checking for an
    /// exception.
    /// </summary>
    public static Task<string> ExportDriversAsync() => Task.Run(() =>
    {
        // The stamp has one-second resolution, so two exports started within the same second share
        // one folder; CreateDirectory does not fail when the folder already exists.
        var dir = Path.Combine(BackupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(dir);
        LogHub.Write("Экспорт драйверов в " + dir + "...");
        // export all third-party driver packages to the target directory
        var (ok, output) = RunProcess("pnputil.exe", $"/export-driver * \"{dir}\"");
        LogHub.Write(ok ? "Бэкап драйверов создан." : "pnputil вернул ошибку: " + output);
        return ok ? "Готово" : output;
    });

    public static Task<List<DriverPackage>> ListDriverPackagesAsync() =>
        Task.Run(ListDriverPackages);

    /// <summary>
    /// Tries three sources in order: PowerShell Get-WindowsDriver as JSON, then the text of pnputil
    /// /enum-drivers, then bare oemNN.inf names scraped from that text. The result may be empty but
    /// is never null, and CreateOfflinePackAsync relies on it both for the expected count and for
    /// the list of packages to remove.
    /// </summary>
    private static List<DriverPackage> ListDriverPackages()
    {
        // Maps an English or Russian pnputil field label to a fixed key, or "" to ignore it. The
        // GUID test comes first so that "Class GUID" is dropped instead of matching "Class":
        // "Class Name" gives "class", "Class GUID" gives "", and "Driver Version" gives "version".
        string Canon(string key)
        {
            if (key.Contains("GUID", StringComparison.OrdinalIgnoreCase)) return "";
            if (key.Contains("Published", StringComparison.OrdinalIgnoreCase) || key.Contains("Опубликованное", StringComparison.OrdinalIgnoreCase)) return "published";
            if (key.Contains("Original", StringComparison.OrdinalIgnoreCase) || key.Contains("Исходное", StringComparison.OrdinalIgnoreCase)) return "original";
            if (key.Contains("Provider", StringComparison.OrdinalIgnoreCase) || key.Contains("Поставщик", StringComparison.OrdinalIgnoreCase)) return "provider";
            if (key.Contains("Class", StringComparison.OrdinalIgnoreCase) || key.Contains("Класс", StringComparison.OrdinalIgnoreCase)) return "class";
            if (key.Contains("Driver Version", StringComparison.OrdinalIgnoreCase) || key.Contains("Версия драйвера", StringComparison.OrdinalIgnoreCase)) return "version";
            return "";
        }

        // 1) Структурный API: Get-WindowsDriver -Online возвращает точные поля,
        //    не зависимые от языка pnputil.
        try
        {
            // Selects only the five properties that become DriverPackage fields and compresses the
            // JSON onto one line, so the whole result arrives as a single stdout string.
            var ps1 = "Get-WindowsDriver -Online | " +
                      "Select-Object Driver,OriginalFileName,ProviderName,ClassName,Version | " +
                      "ConvertTo-Json -Compress";
            var (ok, output) = RunProcess("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -Command \"" + ps1 + "\"");
            // Only output that starts with '[' is parsed as a list; an error message, empty output
            // or a non-array JSON value skips straight to the pnputil path.
            if (ok && !string.IsNullOrWhiteSpace(output) && output.TrimStart().StartsWith("["))
            {
                using var doc = JsonDocument.Parse(output);
                var packages = new List<DriverPackage>();
                // A missing property becomes "", so a DriverPackage field is empty rather than
                // null when PowerShell omits it.
                string Get(JsonElement el, string key) =>
                    el.TryGetProperty(key, out var v) ? v.ToString() : "";
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var name = Get(el, "Driver");
                    // Entries without a Driver value are dropped, because that name is what
                    // identifies a package later.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    packages.Add(new DriverPackage(
                        name,
                        Get(el, "OriginalFileName"),
                        Get(el, "ProviderName"),
                        Get(el, "ClassName"),
                        Get(el, "Version")));
                }
                // An empty result is not returned here; it falls through so pnputil gets a chance
                // to list the packages.
                if (packages.Count > 0) return packages;
            }
        }
        catch (Exception ex)
        {
            // Parse errors and process failures are only logged; execution continues with the
            // pnputil path below.
            LogHub.Write("Get-WindowsDriver: " + ex.Message);
        }

        // 2) Запасной путь: pnputil /enum-drivers + фильтр по локализованному выводу
        var fallback = new List<DriverPackage>();
        var (pok, poutput) = RunProcess("pnputil.exe", "/enum-drivers");
        // When pnputil also fails or prints nothing, an empty list is returned and the failure is
        // logged.
        if (!pok || string.IsNullOrWhiteSpace(poutput))
        {
            LogHub.Write("pnputil /enum-drivers: " + poutput);
            return fallback;
        }

        // Holds the fields of the block being read, keyed by the canonical names from Canon.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Turns the current block into a package only when it has a published name, then clears
        // the block for the next one, so blocks without that field are discarded.
        void Flush()
        {
            if (fields.Count == 0) return;
            var published = fields.GetValueOrDefault("published", "");
            if (!string.IsNullOrWhiteSpace(published))
            {
                fallback.Add(new DriverPackage(
                    published,
                    fields.GetValueOrDefault("original", ""),
                    fields.GetValueOrDefault("provider", ""),
                    fields.GetValueOrDefault("class", ""),
                    fields.GetValueOrDefault("version", "")));
            }
            fields.Clear();
        }
        // Splitting on '\n' and trimming '\r' on the next line handles CRLF output as well.
        foreach (var raw in poutput.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // pnputil separates packages with blank lines, so a blank line closes the current
            // block.
            if (string.IsNullOrWhiteSpace(line)) { Flush(); continue; }
            // The label is 2 to 40 characters without a colon, so it ends at the first colon.
            // Example: "Published Name:     oem12.inf" gives label "Published Name" and value
            // "oem12.inf", and colons inside the value are kept.
            var m = Regex.Match(line, @"^\s*([^:]{2,40}?)\s*:\s*(.+?)\s*$");
            if (!m.Success) continue;
            var canon = Canon(m.Groups[1].Value);
            if (canon.Length == 0) continue;
            // If a block repeats a label, the later value overwrites the earlier one.
            fields[canon] = m.Groups[2].Value.Trim();
        }
        // Emits the last block when the output does not end with a blank line.
        Flush();

        // последний резерв — собрать oemNN.inf из вывода
        if (fallback.Count == 0)
        {
            // This match is case-sensitive on the lowercase "oem" prefix. Duplicates are skipped
            // with a case-insensitive comparison, and the other fields stay empty, so these
            // entries have no class and no original name.
            foreach (Match m in Regex.Matches(poutput, @"(oem\d+\.inf)"))
            {
                var name = m.Groups[1].Value;
                if (fallback.All(x => !x.PublishedName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    fallback.Add(new DriverPackage(name, "", "", "", ""));
            }
        }
        return fallback;
    }

    /// <summary>
    /// A null class name is treated as empty, so packages without a class are always kept.
    /// </summary>
    private static bool IncludePackage(DriverPackage p, OfflinePackScope scope)
    {
        if (scope == OfflinePackScope.All) return true;
        var cls = p.ClassName ?? "";
        bool isDisplay = cls.Equals("Display", StringComparison.OrdinalIgnoreCase)
                         || cls.Equals("Monitor", StringComparison.OrdinalIgnoreCase);
        // Display and Monitor classes are excluded only in scopes other than All and WithGpu.
        return scope == OfflinePackScope.WithGpu || !isDisplay;
    }

    /// <summary>
    /// On success, returns the path of the final pack folder or ZIP file. Otherwise it returns a
    /// message string, either the missing-folder text or one prefixed with "Ошибка: ", so callers
    /// must tell the two apart by content.
    /// </summary>
    public static Task<string> CreateOfflinePackAsync(string targetRoot,
        OfflinePackOptions? options = null,
        IProgress<PackProgress>? progress = null) => Task.Run(() =>
    {
        // With no options given, every package is exported and no ZIP is built.
        var opts = options ?? new OfflinePackOptions(OfflinePackScope.All, false);
        if (string.IsNullOrWhiteSpace(targetRoot)) return "Не выбрана папка.";
        // The stamp has minute resolution and names the work folder, the pack folder and the ZIP,
        // so two runs in the same minute reuse these names and copies overwrite existing files.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmm");
        var finalName = "BrivaVio-Offline-" + stamp;
        var packDir = Path.Combine(targetRoot, finalName);

        // Собираем пакет во временной папке на системном диске — pnputil надёжно
        // экспортирует именно туда; затем переносим файлы на целевой диск.
        string work;
        try
        {
            work = Path.Combine(Path.GetTempPath(), "BrivaVio-Pack-" + stamp);
            Directory.CreateDirectory(Path.Combine(work, "drivers"));
        }
        catch (UnauthorizedAccessException)
        {
            // TEMP недоступен — запасной вариант: внутри выбранной папки.
            work = Path.Combine(targetRoot, "__pack_tmp_" + stamp);
            Directory.CreateDirectory(Path.Combine(work, "drivers"));
        }
        catch (IOException)
        {
            work = Path.Combine(targetRoot, "__pack_tmp_" + stamp);
            Directory.CreateDirectory(Path.Combine(work, "drivers"));
        }
        // Every later step (export, filtering, counting, writing the pack files) works inside this
        // folder until the final move.
        var driversDir = Path.Combine(work, "drivers");
        LogHub.Write("Офлайн-пакет: временная папка " + work);

        try
        {
            // заранее узнаём, сколько пакетов ожидается (для прогресса и проверки)
            progress?.Report(new PackProgress(0, 1, "", "Чтение списка драйверов…"));
            // The package list is read before exporting; it supplies the progress total and, for
            // excluded packages, the original INF names needed to find their exported folders.
            var pkgs = ListDriverPackages();
            // The same predicate splits the list into kept and skipped packages, so kept.Count
            // plus skipped.Count always equals pkgs.Count.
            var kept = pkgs.Where(p => IncludePackage(p, opts.Scope)).ToList();
            var skipped = pkgs.Where(p => !IncludePackage(p, opts.Scope)).ToList();
            int expectedOut = kept.Count;
            LogHub.Write($"Офлайн-пакет: пакетов к экспорту {expectedOut} из {pkgs.Count} (режим {ScopeDescription(opts.Scope)}).");

            // pnputil exports every package here regardless of scope; the scope is applied
            // afterwards by deleting folders of skipped packages.
            var psi = new ProcessStartInfo("pnputil.exe", $"/export-driver * \"{driversDir}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // The process is started directly, not through RunProcess, so the loop below can poll
            // the export folder while pnputil is still running.
            using var proc = Process.Start(psi)!;
            // Both streams are read asynchronously so that neither pipe can fill up and block
            // pnputil while this thread only sleeps and counts folders.
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();
            // Показываем реальный счётчик уже экспортированных пакетов из временной папки.
            int lastCount = 0;
            // Each exported package appears as a subfolder, and progress is reported only when the
            // folder count changes. Example: with 40 expected packages and 12 folders present, it
            // reports 12 of 40.
            while (!proc.HasExited)
            {
                Thread.Sleep(600);
                int now = Directory.Exists(driversDir) ? Directory.GetDirectories(driversDir).Length : 0;
                if (now != lastCount)
                {
                    lastCount = now;
                    // The total is at least 1 and the current value is capped at the total.
                    // Example: if nothing was expected but 3 folders appear, it reports 1 of 1.
                    progress?.Report(new PackProgress(Math.Min(now, Math.Max(expectedOut, 1)),
                        Math.Max(expectedOut, 1), "", "Экспорт"));
                }
            }
            // Waits for the exit to finish fully before the output tasks are awaited and ExitCode
            // is read.
            proc.WaitForExit();
            var stdout = outTask.GetAwaiter().GetResult();
            var stderr = errTask.GetAwaiter().GetResult();
            // A non-zero exit is only logged; the pack is still built from whatever pnputil
            // managed to export.
            if (proc.ExitCode != 0)
                LogHub.Write($"pnputil /export-driver вернул код {proc.ExitCode}: {(stdout + "\n" + stderr).Trim()}");

            // если просили исключить графику — выкидываем её пакеты из временной папки
            if (skipped.Count > 0)
            {
                progress?.Report(new PackProgress(0, 1, "", "Фильтрация…"));
                int removed = 0;
                // The folder list is read once and reused for every skipped package.
                var exportedDirs = Directory.GetDirectories(driversDir);
                foreach (var p in skipped)
                {
                    // Example: original name "nvlt.inf" gives "nvlt", which matches an exported
                    // folder "nvlt.inf_amd64_...". A package without an original name is skipped
                    // here, so the published-name comparison is reached only when an original name
                    // exists.
                    var orig = Path.GetFileNameWithoutExtension(p.OriginalName);
                    if (string.IsNullOrWhiteSpace(orig)) continue;
                    foreach (var dir in exportedDirs)
                    {
                        var name = Path.GetFileName(dir);
                        // A folder is removed if its name starts with the skipped package's
                        // original INF base name followed by a dot, or equals its sanitized
                        // published name. A failed delete is ignored and is not counted in removed.
                        if (name.StartsWith(orig + ".", StringComparison.OrdinalIgnoreCase)
                            || name.Equals(SanitizeName(p.PublishedName), StringComparison.OrdinalIgnoreCase))
                        {
                            try { Directory.Delete(dir, true); removed++; } catch { }
                        }
                    }
                }
                LogHub.Write($"Исключено пакетов: {removed} (режим {ScopeDescription(opts.Scope)}).");
            }

            // This count is taken after filtering; it is the number written to the readme next to
            // the expected count.
            int exported = Directory.GetDirectories(driversDir).Length;
            LogHub.Write($"Экспортировано пакетов: {exported}.");

            progress?.Report(new PackProgress(0, 1, "", "Подготовка файлов пакета…"));
            // Copies the running executable into the work root so the pack can be used on a
            // machine without the app installed.
            CopyAppIntoPack(work);
            WritePackFiles(work, exported, expectedOut, opts);

            if (opts.Zip)
            {
                // ZIP тоже собираем во временной папке, потом переносим на целевой диск
                progress?.Report(new PackProgress(0, 100, "", "ZIP…"));
                // The ZIP is created next to the work folder, not inside it, so the archive does
                // not try to include itself.
                var zip = work + ".zip";
                // Because the base directory is included, the archive's top-level folder carries
                // the work folder's name, not the final pack name.
                System.IO.Compression.ZipFile.CreateFromDirectory(work, zip,
                    System.IO.Compression.CompressionLevel.Optimal, true);
                double zipMb = new FileInfo(zip).Length / 1024.0 / 1024.0;
                LogHub.Write($"ZIP создан во временной папке: {zipMb:F0} МБ. Копирую на диск…");
                // The ZIP gets the final pack name, not the work folder's name; in this mode
                // packDir is never created.
                var zipTarget = Path.Combine(targetRoot, "BrivaVio-Offline-" + stamp + ".zip");
                CopyFileWithProgress(zip, zipTarget, progress);
                // The temporary work folder and the local ZIP are removed only after the copy to
                // the target has finished.
                TryDeleteDirectory(work);
                try { File.Delete(zip); } catch { }
                LogHub.Write($"Офлайн-пакет (ZIP) готов: {zipTarget} ({zipMb:F0} МБ).");
                return zipTarget;
            }

            // The folder is copied file by file rather than moved, because the target may be on
            // another drive.
            CopyDirectoryWithProgress(work, packDir, progress);
            TryDeleteDirectory(work);
            LogHub.Write("Офлайн-пакет готов: " + packDir);
            return packDir;
        }
        catch (Exception ex)
        {
            LogHub.Write("Ошибка создания офлайн-пакета: " + ex.Message);
            return "Ошибка: " + ex.Message;
        }
    });

    /// <summary>
    /// Failures are logged and swallowed, so a pack without the executable is still finished. It
    /// returns early when the process path is unknown or the file is missing.
    /// </summary>
    private static void CopyAppIntoPack(string packDir)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return;
            var dest = Path.Combine(packDir, Path.GetFileName(exe));
            // The full paths are compared case-insensitively so the executable is never copied
            // onto itself when the app runs from inside the work folder.
            if (string.Equals(Path.GetFullPath(exe), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                return;
            File.Copy(exe, dest, overwrite: true);
        }
        catch (Exception ex)
        {
            LogHub.Write("Не удалось скопировать BrivaVio в пакет: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the install script and the readme into the pack root; the exported and expected
    /// counts and the scope description appear only in the readme.
    /// </summary>
    private static void WritePackFiles(string packDir, int exported, int expected, OfflinePackOptions opts)
    {
        var nl = Environment.NewLine;
        // The script switches the console to UTF-8 so the Cyrillic text prints correctly, and uses
        // net session to test for admin rights. Without them it relaunches itself elevated through
        // PowerShell and exits. Otherwise it adds and installs every INF found under drivers,
        // counting them.
        var cmd = string.Join(nl,
            "@echo off",
            "chcp 65001 >nul",
            "rem Установка всех драйверов из папки drivers. Нужны права администратора.",
            "net session >nul 2>&1",
            "if errorlevel 1 (",
            "    powershell -NoProfile -Command \"Start-Process -FilePath '%~f0' -Verb RunAs\"",
            "    exit /b",
            ")",
            "set count=0",
            "for /r \"%~dp0drivers\" %%i in (*.inf) do (",
            "    pnputil /add-driver \"%%i\" /install",
            "    set /a count+=1",
            ")",
            "echo.",
            "echo Готово. Обработано INF-файлов: %count%",
            "pause");
        // Without an encoding argument, File.WriteAllText writes UTF-8 without a byte-order mark,
        // which matches the chcp 65001 at the top of the script.
        File.WriteAllText(Path.Combine(packDir, "install-drivers.cmd"), cmd);

        var readme = string.Join(nl,
            "BrivaVio — офлайн-пакет драйверов",
            "==================================",
            "",
            "Зачем: быстро вернуть драйверы после переустановки Windows (особенно если нет сети).",
            "",
            $"Пакетов драйверов: {exported} из {expected} ({ScopeDescription(opts.Scope)}).",
            "",
            "Что внутри:",
            "  drivers\\            — драйверы (INF + SYS + CAT)",
            "  install-drivers.cmd  — установить все драйверы (запускать от имени администратора)",
            "  BrivaVio.exe       — портативная утилита: проверить состояние, найти обновления",
            "",
            "Как пользоваться:",
            "  1) Сохрани всю папку (или ZIP) на флешку/внешний диск.",
            "  2) После установки Windows нажми install-drivers.cmd правой кнопкой → «Запуск от имени администратора».",
            "  3) Либо при установке Windows нажми «Загрузить драйвер» и укажи папку drivers.",
            "  4) Запусти BrivaVio.exe → «Обновить список», чтобы проверить проблемные устройства.",
            "",
            "Примечание: экспорт только читает систему, ничего не устанавливает.",
            "",
            "ObveVan · vendor.example");
        // Passing Encoding.UTF8 makes File.WriteAllText write a byte-order mark, so editors detect
        // the Cyrillic text as UTF-8.
        File.WriteAllText(Path.Combine(packDir, "README.txt"), readme, Encoding.UTF8);
    }

    /// <summary>
    /// Sums all file sizes first so the percentage is based on bytes, then copies files while
    /// keeping their relative paths. It reports at most about every 700 ms, plus a final 100%.
    /// Example: 0.5 GB copied of 2 GB gives 25 and "0.50/2.00 ГБ".
    /// </summary>
    private static void CopyDirectoryWithProgress(string sourceDir, string targetDir, IProgress<PackProgress>? progress)
    {
        var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
        long total = 0;
        foreach (var f in files) total += new FileInfo(f).Length;
        double totalGb = total / 1024.0 / 1024.0 / 1024.0;
        long copied = 0;

        Directory.CreateDirectory(targetDir);
        // Starting at MinValue makes the first file trigger a report at once.
        var lastReport = DateTime.MinValue;
        foreach (var f in files)
        {
            var rel = Path.GetRelativePath(sourceDir, f);
            var dest = Path.Combine(targetDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest, overwrite: true);
            copied += new FileInfo(f).Length;

            if ((DateTime.UtcNow - lastReport).TotalMilliseconds > 700)
            {
                lastReport = DateTime.UtcNow;
                // The product is computed in long before dividing, so it does not overflow for
                // large totals, and an empty source folder reports 100%.
                int pct = total == 0 ? 100 : (int)(copied * 100 / total);
                double copiedGb = copied / 1024.0 / 1024.0 / 1024.0;
                if (progress != null)
                    progress.Report(new PackProgress(pct, 100,
                        $"{copiedGb:F2}/{totalGb:F2} ГБ", "Перенос"));
            }
        }
        if (progress != null)
            progress.Report(new PackProgress(100, 100,
                $"{totalGb:F2}/{totalGb:F2} ГБ", "Перенос"));
    }

    /// <summary>
    /// Copies in 1 MiB chunks with the same 700 ms report throttle. Example: 150 MB copied of a 300
    /// MB file reports 50.
    /// </summary>
    private static void CopyFileWithProgress(string source, string target, IProgress<PackProgress>? progress)
    {
        long total = new FileInfo(source).Length;
        double totalMb = total / 1024.0 / 1024.0;
        using var src = File.OpenRead(source);
        // File.Create truncates an existing file at the target, so a ZIP left by an earlier run
        // with the same stamp is replaced.
        using var dst = File.Create(target);
        var buffer = new byte[1 << 20]; // 1 МиБ
        long copied = 0;
        var lastReport = DateTime.MinValue;
        int read;
        while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
        {
            dst.Write(buffer, 0, read);
            copied += read;
            if ((DateTime.UtcNow - lastReport).TotalMilliseconds > 700)
            {
                lastReport = DateTime.UtcNow;
                int pct = total == 0 ? 100 : (int)(copied * 100 / total);
                if (progress != null)
                    progress.Report(new PackProgress(pct, 100,
                        $"{copied / 1024.0 / 1024.0:F1}/{totalMb:F1} МБ", "Копирование"));
            }
        }
        if (progress != null)
            progress.Report(new PackProgress(100, 100,
                $"{totalMb:F1}/{totalMb:F1} МБ", "Копирование"));
    }

    /// <summary>
    /// Failures are logged but not thrown, so cleanup cannot turn a finished pack into an error
    /// result.
    /// </summary>
    private static void TryDeleteDirectory(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) { LogHub.Write("Не удалось удалить временную папку " + dir + ": " + ex.Message); }
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims the result. A name that ends up
    /// empty becomes "package", so the result is never empty.
    /// </summary>
    private static string SanitizeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return clean.Length == 0 ? "package" : clean;
    }

    /// <summary>
    /// Supplies the scope text used in log lines and the readme; All and any unlisted value map to
    /// the all-drivers text.
    /// </summary>
    private static string ScopeDescription(OfflinePackScope scope) => scope switch
    {
        OfflinePackScope.NetSys => "сеть и система, без графики",
        OfflinePackScope.WithGpu => "сеть и система + графика",
        _ => "все драйверы",
    };

    /// <summary>
    /// Counts restore points through WMI before and after the PowerShell call to tell a created
    /// point from a silently refused request.
    /// </summary>
    public static Task<string> CreateRestorePointAsync() => Task.Run(() =>
    {
        LogHub.Write("Создание точки восстановления...");
        // Windows defaults to only one restore point per 24 hours. Check if one was
        // actually created and tell the user instead of a misleading "done".
        int before = CountRestorePoints();
        var cmd = "Checkpoint-Computer -Description 'BrivaVio' -RestorePointType 'MODIFY_SETTINGS'";
        var (ok, output) = RunProcess("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"" + cmd + "\"");
        int after = CountRestorePoints();
        // A count of -1 before means counting failed, so exit code zero alone counts as success.
        // Example: 3 before and 4 after is success, and 3 before and 3 after gives the refusal
        // note.
        if (ok && (before < 0 || after > before))
        {
            LogHub.Write($"Точка восстановления создана (точек: {after}).");
            return "Готово";
        }
        // When counting fails only afterwards (after is -1) or the count drops, neither branch
        // matches and the method returns the tool output instead.
        if (ok && before >= 0 && after == before)
        {
            var note = $"Точка не создана: Windows отклонил запрос (лимит 1 точка/24 ч или отключено восстановление). Точек сейчас: {after}.";
            LogHub.Write(note);
            return note;
        }
        LogHub.Write("Не удалось создать точку: " + output.Trim());
        return output.Trim();
    });

    /// <summary>
    /// Returns the number of SystemRestore instances in root\default, or -1 when the query fails
    /// for any reason.
    /// </summary>
    private static int CountRestorePoints()
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(@"root\default", "SELECT * FROM SystemRestore");
            using var r = s.Get();
            return r.Count;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Returns the fixed success text or pnputil's combined output; a missing file is reported
    /// without running pnputil.
    /// </summary>
    public static Task<string> InstallInfAsync(string infPath) => Task.Run(() =>
    {
        if (!File.Exists(infPath)) return "INF не найден";
        LogHub.Write("Установка INF: " + infPath);
        var (ok, output) = RunProcess("pnputil.exe", $"/add-driver \"{infPath}\" /install");
        // если вывод говорит, что пакет уже есть или успешно добавлен, считаем установку успешной.
        bool alreadyInstalled = output.Contains("Уже существует в системе", StringComparison.OrdinalIgnoreCase);
        // The phrases are matched only in Russian, so on other system languages only the exit code
        // decides success.
        bool upToDate = output.Contains("Установлена актуальная версия", StringComparison.OrdinalIgnoreCase);
        bool added = output.Contains("Пакет драйвера успешно добавлен", StringComparison.OrdinalIgnoreCase);
        if (ok || alreadyInstalled || upToDate || added)
        {
            // The "already installed" message is chosen only when one of the first two phrases was
            // found; success by exit code or the "added" phrase logs the plain message.
            LogHub.Write(alreadyInstalled || upToDate
                ? "Драйвер уже установлен (актуальная версия) — откат не требуется."
                : "INF установлен.");
            return "Готово";
        }
        LogHub.Write("Ошибка pnputil: " + output);
        return output;
    });

    /// <summary>
    /// Downloads and unpacked CAB folders live here, separate from BackupRoot, and
    /// CleanupDownloadsAsync prunes this folder.
    /// </summary>
    public static string DownloadsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BrivaVio", "downloads");

    /// <summary>
    /// Unpacks into a new folder named after the CAB plus the time, e.g. "driver.cab" at 09:15:02
    /// gives "driver-091502". A missing CAB returns an empty folder string; an expand failure
    /// returns the folder with an empty INF list.
    /// </summary>
    public static Task<(string folder, List<string> infs)> ExpandCabAsync(string cabPath) => Task.Run(() =>
    {
        var infs = new List<string>();
        if (!File.Exists(cabPath)) return (string.Empty, infs);
        var name = Path.GetFileNameWithoutExtension(cabPath);
        var target = Path.Combine(DownloadsRoot, name + "-" + DateTime.Now.ToString("HHmmss"));
        Directory.CreateDirectory(target);
        LogHub.Write($"Распаковка {Path.GetFileName(cabPath)} → {target} …");
        // -F:* asks expand to extract every file in the cabinet.
        var (ok, output) = RunProcess("expand.exe", $"-F:* \"{cabPath}\" \"{target}\"");
        if (!ok)
        {
            LogHub.Write("expand вернул ошибку: " + output);
            return (target, infs);
        }
        // The search is recursive because CAB contents may keep subfolders.
        infs = Directory.GetFiles(target, "*.inf", SearchOption.AllDirectories).ToList();
        LogHub.Write($"Распаковано. INF-файлов: {infs.Count}.");
        return (target, infs);
    });

    /// <summary>
    /// Removes top-level subfolders and files under DownloadsRoot whose last write time is older
    /// than keepDays, and returns how many items were removed. Errors on single items are ignored;
    /// keepDays 0 removes anything last written before now.
    /// </summary>
    public static Task<int> CleanupDownloadsAsync(int keepDays = 14) => Task.Run(() =>
    {
        var removed = 0;
        try
        {
            if (!Directory.Exists(DownloadsRoot)) return 0;
            var cutoff = DateTime.Now.AddDays(-keepDays);

            foreach (var dir in Directory.GetDirectories(DownloadsRoot))
            {
                try
                {
                    if (Directory.GetLastWriteTime(dir) < cutoff)
                    {
                        Directory.Delete(dir, true);
                        removed++;
                    }
                }
                catch { }
            }
            foreach (var file in Directory.GetFiles(DownloadsRoot))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                    {
                        File.Delete(file);
                        removed++;
                    }
                }
                catch { }
            }
            if (removed > 0) LogHub.Write($"Очистка downloads: удалено {removed} старых элементов (старше {keepDays} дней).");
        }
        catch (Exception ex) { LogHub.Write("Очистка downloads: " + ex.Message); }
        return removed;
    });

    /// <summary>
    /// Saves to DownloadsRoot under the last segment of the URL path and overwrites a file with the
    /// same name. Progress reports the total bytes received so far, not a percentage. Any failure
    /// is logged and returns null.
    /// </summary>
    public static async Task<string?> DownloadFileAsync(string url, IProgress<long>? progress = null)
    {
        try
        {
            Directory.CreateDirectory(DownloadsRoot);
            // A relative or malformed URL makes the Uri constructor throw, which the catch turns
            // into a null result.
            var fileName = Path.GetFileName(new Uri(url).AbsolutePath);
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "driver-" + DateTime.Now.ToString("HHmmss") + ".cab";
            var target = Path.Combine(DownloadsRoot, fileName);

            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            // ResponseHeadersRead lets the body be streamed to disk in chunks instead of being
            // buffered whole in memory.
            using var resp = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // A missing Content-Length becomes 0, which affects only the size shown in the log
            // line.
            var total = resp.Content.Headers.ContentLength ?? 0L;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(target);
            var buffer = new byte[1 << 20];
            long copied = 0;
            int read;
            while ((read = await src.ReadAsync(buffer)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read));
                copied += read;
                progress?.Report(copied);
            }
            LogHub.Write($"Скачано: {target} ({copied / 1024.0 / 1024.0:F1} МБ из {total / 1024.0 / 1024.0:F1} МБ).");
            return target;
        }
        catch (Exception ex)
        {
            LogHub.Write("Ошибка скачивания: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Success means exit code zero. The output is stdout followed by stderr, trimmed; if the
    /// process cannot be started, it returns false with the exception message.
    /// </summary>
    private static (bool ok, string output) RunProcess(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi)!;
            // stderr is drained in the background, so a child that fills it does not block.
            var errTask = p.StandardError.ReadToEndAsync();
            // Reading stdout to the end blocks until the tool closes its output, which normally
            // happens when it exits.
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = errTask.GetAwaiter().GetResult();
            p.WaitForExit(180_000);
            var output = (stdout + "\n" + stderr).Trim();
            return (p.ExitCode == 0, output);
        }
        catch (Exception ex)
        {
            LogHub.Write("Ошибка запуска " + file + ": " + ex.Message);
            return (false, ex.Message);
        }
    }
}
