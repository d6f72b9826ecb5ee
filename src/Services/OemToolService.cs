/*
 * Runs the vendor tool recorded in OemInfo.InstalledTool as a hidden child process, with a
 * drivers-only command line picked by Arguments for either a scan or an install. Both public entry
 * points go through RunAsync and differ only in the install flag. The tool's standard output and
 * error lines are collected into one list. Any XML reports the tool writes into a fresh per-run
 * folder under the common application data folder are then parsed by OemReportParser. Cancellation
 * kills the process tree and propagates; other failures come back as an unsuccessful
 * OemScanResult.
 */
using System.Diagnostics;
using System.IO;

namespace BrivaVio.Services;

/// <summary>
/// Запуск официального инструмента производителя из командной строки: сканирование
/// и установка только драйверов.
/// </summary>
public static class OemToolService
{
    public static Task<OemScanResult> RunScanAsync(OemInfo info, CancellationToken ct) =>
        RunAsync(info, install: false, ct);

    public static Task<OemScanResult> RunInstallDriversAsync(OemInfo info, CancellationToken ct) =>
        RunAsync(info, install: true, ct);

    /// <summary>
    /// The tool's documented command line, drivers only, with no BIOS, firmware or reboot. Null
    /// means the tool works only from its own window. Install is offered for Dell and Lenovo
    /// System Update alone, matching MainWindow.CanInstallWithTool.
    /// </summary>
    private static string? Arguments(OemTool kind, bool install, string folder) => (kind, install) switch
    {
        (OemTool.DellCommandUpdate, false) => $"/scan -report=\"{folder}\"",
        (OemTool.DellCommandUpdate, true) => "/applyUpdates -updateType=driver -reboot=disable",
        (OemTool.Hpia, false) =>
            $"/Operation:Analyze /Action:List /Category:Drivers /Silent /ReportFolder:\"{folder}\"",
        (OemTool.LenovoThinInstaller or OemTool.LenovoSystemUpdate, false) =>
            "/CM -search A -action LIST -packagetypes 2",
        (OemTool.LenovoSystemUpdate, true) => "/CM -search A -action INSTALL -packagetypes 2 -noreboot",
        _ => null,
    };

    private static async Task<OemScanResult> RunAsync(OemInfo info, bool install, CancellationToken ct)
    {
        // With no tool found, the result carries no folder and no lines, and nothing is created on
        // disk.
        var tool = info.InstalledTool;
        if (tool == null)
            return new OemScanResult(false, "официальный инструмент не найден.", Array.Empty<string>());
        // Each run gets its own folder, named by local time to the second, under BrivaVio\oem.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BrivaVio", "oem", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var args = Arguments(tool.Kind, install, folder);
        // A null from Arguments covers any kind and mode pair not listed there, such as an install
        // request for a scan-only kind.
        if (args == null || string.IsNullOrWhiteSpace(tool.Path))
            return new OemScanResult(false,
                $"{tool.DisplayName} работает только из своего окна — нажмите «Открыть инструмент».",
                Array.Empty<string>());

        // The folder is created before the tool starts because the scan command lines pass it as
        // the report target. Install command lines do not name it, so an install run normally
        // finds no XML and reports zero updates.
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        int exitCode;
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(tool.Path, args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            // Output and error events can be raised on different threads at the same time, so both
            // feed one list under a lock. Blank lines are dropped and trailing whitespace is
            // trimmed.
            DataReceivedEventHandler collect = (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    lock (lines) lines.Add(e.Data.TrimEnd());
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            // The asynchronous line reads must begin after Start; until they do, no
            // OutputDataReceived or ErrorDataReceived events are raised.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                await process.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Kill can throw if the process has already exited, so its exceptions are
                // swallowed; the rethrow then lets the caller see the cancellation.
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }
            exitCode = process.ExitCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation pass through. Any other error, such as Start failing on
            // a bad path, returns the lines gathered so far together with the folder.
            return new OemScanResult(false, $"{tool.DisplayName}: не удалось запустить — {ex.Message}", lines, folder);
        }

        // Reports are searched recursively, so XML that the tool writes into subfolders is read
        // too.
        var updates = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories)
            .SelectMany(path => OemReportParser.ParseFile(path, tool.DisplayName))
            .ToList();
        // For example, exit code 3010 gives (true, "нужна перезагрузка"), so the summary reads
        // "<name>: нужна перезагрузка (код 3010), обновлений найдено: N.".
        var (ok, outcome) = DescribeExitCode(tool.Kind, exitCode);
        return new OemScanResult(ok,
            $"{tool.DisplayName}: {outcome} (код {exitCode}), обновлений найдено: {updates.Count}.",
            lines, folder, updates);
    }

    /// <summary>
    /// Arms are tried in order. Zero is success for every kind, 3010 means a reboot is needed for
    /// any kind, and 500 or 256 from the listed kinds means no updates. Any other code counts as a
    /// failure.
    /// </summary>
    private static (bool Ok, string Text) DescribeExitCode(OemTool kind, int code) => (kind, code) switch
    {
        (_, 0) => (true, "выполнено"),
        (OemTool.DellCommandUpdate, 500) => (true, "обновлений нет"),
        (OemTool.DellCommandUpdate, 1) or (_, 3010) => (true, "нужна перезагрузка"),
        (OemTool.Hpia, 256) => (true, "обновлений нет"),
        _ => (false, "ошибка"),
    };
}
