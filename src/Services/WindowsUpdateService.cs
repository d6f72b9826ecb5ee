/*
 * Searches for driver updates that are not yet installed through the Windows Update Agent COM API
 * and installs a chosen subset, returning results as tasks. Every call goes through RunOnSta,
 * which queues an action for one background STA thread that runs queued actions one after another.
 * FindDriverUpdatesAsync keeps each live COM update object in Payload, and InstallAsync hands
 * those same objects back to the agent on that same thread. Failures are logged and turned into a
 * partial list or an error message rather than a faulted task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrivaVio.Models;

namespace BrivaVio.Services;

/// <summary>
/// Драйверы через Windows Update Agent (WUA) COM-API.
/// COM-вызовы требуют STA-потока. Один выделенный STA-поток
/// обрабатывает все вызовы по очереди (BlockingCollection).
/// </summary>
public static class WindowsUpdateService
{
    /// <summary>
    /// WUA search criterion that selects only driver-type updates not yet installed.
    /// </summary>
    private const string DriverSearch = "IsInstalled=0 and Type='Driver'";

    /// <summary>
    /// Unbounded queue shared by all callers; it is never completed, so the consumer loop runs for
    /// the whole life of the process.
    /// </summary>
    private static readonly BlockingCollection<Action> WorkQueue = new();
    private static readonly Thread StaThread;

    static WindowsUpdateService()
    {
        StaThread = new Thread(() =>
        {
            // GetConsumingEnumerable blocks while the queue is empty, so the thread waits instead
            // of exiting. The catch keeps one failing action from ending the loop and stranding
            // every later item.
            foreach (var action in WorkQueue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { LogHub.Write($"WU: необработанная ошибка рабочего потока: {ex.Message}"); }
            }
        })
        {
            // A background thread does not keep the process alive at exit while it waits on the
            // empty queue.
            IsBackground = true,
            Name = "BrivaVio-WUA-STA",
        };
        // The apartment state must be set before Start, because it cannot be changed once the
        // thread runs.
        StaThread.SetApartmentState(ApartmentState.STA);
        StaThread.Start();
    }

    private static Task<T> RunOnSta<T>(Func<T> func)
    {
        // RunContinuationsAsynchronously stops awaiting code from resuming on the STA thread
        // inside SetResult, where it would block every queued COM call behind it.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        WorkQueue.Add(() =>
        {
            // An exception from func is stored in the task, so the caller sees it when awaiting.
            try { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    // ---------------- Сканирование ----------------

    public static Task<List<DriverUpdateItem>> FindDriverUpdatesAsync() =>
        RunOnSta(() =>
        {
            var result = new List<DriverUpdateItem>();
            try
            {
                dynamic session = Activator.CreateInstance(
                    Type.GetTypeFromProgID("Microsoft.Update.Session")
                    ?? throw new InvalidOperationException("Microsoft.Update.Session недоступен"))!;

                dynamic search = session.CreateUpdateSearcher();
                dynamic searchResult = search.Search(DriverSearch);

                // WUA collections are read by Item with indexes from 0 to Count-1.
                int count = Convert.ToInt32(searchResult.Updates.Count);
                for (int i = 0; i < count; i++)
                {
                    dynamic u = searchResult.Updates.Item(i);
                    // Payload holds the COM update object for InstallAsync. A null title falls
                    // back to a 1-based number, so index 2 becomes "Обновление #3".
                    result.Add(new DriverUpdateItem
                    {
                        Title = Convert.ToString(u.Title) ?? $"Обновление #{i + 1}",
                        Version = TryGetDriverVersion(u),
                        Date = TryGetDate(u),
                        Publisher = TryGetPublisher(u),
                        DriverClass = TryGetDriverClass(u),
                        HardwareId = TryGetHardwareId(u),
                        SizeMb = TryGetSizeMb(u),
                        Payload = u,
                    });
                }
            }
            catch (Exception ex)
            {
                // On failure, the items gathered so far are returned, which may be none.
                LogHub.Write($"WU: ошибка поиска драйверов: {ex.Message}");
            }
            return result;
        });

    // ---------------- Установка ----------------

    public static Task<string> InstallAsync(IEnumerable<DriverUpdateItem> selected, Action<string>? stage = null) =>
        RunOnSta(() =>
        {
            // Items without a Payload are skipped below but still counted in the stage and log
            // messages.
            var items = selected.ToList();
            if (items.Count == 0) return "Нечего устанавливать.";
            try
            {
                dynamic session = CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")
                    ?? throw new InvalidOperationException("Microsoft.Update.Session недоступен"));

                dynamic toInstall = CreateComObject("Microsoft.Update.UpdateColl");
                foreach (var it in items)
                {
                    if (it.Payload is null) continue;
                    dynamic p = it.Payload;
                    // Accepts any pending licence before the update joins the collection.
                    if (!Convert.ToBoolean(p.EulaAccepted))
                    {
                        p.AcceptEula();
                    }
                    toInstall.Add(p);
                }

                stage?.Invoke($"Скачивание {items.Count} обновлений…");
                LogHub.Write($"Скачивание {items.Count} обновлений...");
                dynamic downloader = session.CreateUpdateDownloader();
                // The same collection feeds both download and install, so GetUpdateResult(i) below
                // matches toInstall.Item(i).
                downloader.Updates = toInstall;
                dynamic dlResult = downloader.Download();
                LogHub.Write($"Скачивание завершено: resultCode={dlResult.ResultCode}");

                stage?.Invoke("Установка обновлений…");
                LogHub.Write("Установка...");
                dynamic installer = session.CreateUpdateInstaller();
                installer.Updates = toInstall;
                dynamic result = installer.Install();

                var lines = new List<string>
                {
                    $"Результат установки: {result.ResultCode}",
                };
                int c = Convert.ToInt32(toInstall.Count);
                for (int i = 0; i < c; i++)
                {
                    dynamic upd = toInstall.Item(i);
                    dynamic r = result.GetUpdateResult(i);
                    lines.Add($"  • {upd.Title}: {r.ResultCode}");
                }
                return string.Join(Environment.NewLine, lines);
            }
            catch (Exception ex)
            {
                LogHub.Write($"Ошибка установки: {ex.Message}");
                return $"Ошибка установки: {ex.Message}";
            }
        });

    // ---------------- Вспомогательные ----------------

    private static dynamic CreateInstance(Type t) => Activator.CreateInstance(t)!;
    private static dynamic CreateComObject(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId)
            ?? throw new InvalidOperationException($"{progId} недоступен"))!;

    /// <summary>
    /// Takes the last dash-separated part of the title and keeps it only if it contains a digit.
    /// "Vendor - Display - 31.0.101.4502" gives "31.0.101.4502", while "Vendor - Display" gives "".
    /// Any exception also yields "".
    /// </summary>
    private static string TryGetDriverVersion(dynamic u)
    {
        try
        {
            string? title = Convert.ToString(u.Title);
            string[] parts = (title ?? "").Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string version = parts.Length > 0 ? parts[^1] : title!;
            return version.Any(char.IsDigit) ? version.Trim() : "";
        }
        catch { return ""; }
    }

    private static string TryGetDate(dynamic u)
    {
        try
        {
            // The cast throws if the property is not a DateTime, and that case yields "".
            DateTime d = (DateTime)u.LastDeploymentChangeTime;
            return d.ToString("dd.MM.yyyy");
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the text before the first dash, so "Intel - Net - 1.2" gives "Intel". With no dash,
    /// or a dash at position 0, it returns "".
    /// </summary>
    private static string TryGetPublisher(dynamic u)
    {
        try
        {
            string? title = Convert.ToString(u.Title);
            int dash = (title ?? "").IndexOf('-');
            return dash > 0 ? (title![..dash]).Trim() : "";
        }
        catch { return ""; }
    }

    private static string TryGetDriverClass(dynamic u)
    {
        try { return Convert.ToString(u.DriverClass) ?? ""; }
        catch { return ""; }
    }

    private static string TryGetHardwareId(dynamic u)
    {
        try { return Convert.ToString(u.DriverHardwareID) ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Converts bytes to megabytes rounded to one decimal, so 5,347,737 bytes becomes 5.1. A
    /// missing or unconvertible value gives 0.
    /// </summary>
    private static double TryGetSizeMb(dynamic u)
    {
        try
        {
            double bytes = Convert.ToDouble(u.MaxDownloadSize);
            return Math.Round(bytes / 1024.0 / 1024.0, 1);
        }
        catch { return 0; }
    }
}
