/*
 * Code-behind for the main window, which binds to itself and exposes observable collections:
 * installed devices, Windows Update driver offers and vendor-tool updates. Click handlers call
 * static services for inventory, Windows Update, backups, vendor tools, self-update and reports,
 * and write progress lines to the shared LogHub list. Each long operation follows one pattern:
 * SetBusy(true, ...) before awaiting, SetBusy(false, summary) after success, and SetBusy(false) in
 * a finally block so the busy bar is reset even when the awaited call throws. Every install path
 * exports drivers and/or creates a restore point before changing anything. The device grid shows a
 * filtered view whose predicate is re-run whenever the search box or filter checkboxes change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Microsoft.Win32;
using BrivaVio.Models;
using BrivaVio.Services;

namespace BrivaVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Default collection view over Devices. The grid binds to it so that DeviceFilter applies, and
    /// it only re-evaluates the filter when Refresh is called.
    /// </summary>
    private readonly ICollectionView _devicesView;
    /// <summary>
    /// Result of vendor detection from LoadOemInfo. It stays null if detection throws, so every
    /// vendor handler checks it before use.
    /// </summary>
    private OemInfo? _oemInfo;
    /// <summary>
    /// Folder reported by the most recent vendor scan. OnOpenOemReportFolder reopens it and checks
    /// again that it exists.
    /// </summary>
    private string? _lastOemReportPath;
    /// <summary>
    /// Set by the background self-update check. Null means no newer version is known, and
    /// OnSelfUpdate then does nothing.
    /// </summary>
    private SelfUpdateInfo? _pendingUpdate;

    /// <summary>
    /// Exposes the shared log list for binding, so lines written by any service appear in the
    /// window.
    /// </summary>
    public ObservableCollection<string> LogLines => LogHub.Lines;
    public ICollectionView DevicesView => _devicesView;
    /// <summary>
    /// Replaced in full by RefreshDevicesAsync on each inventory run.
    /// </summary>
    public ObservableCollection<DriverDevice> Devices { get; } = new();
    /// <summary>
    /// Filled by either the global update search or the per-device search. The IsSelected flags on
    /// its items decide what OnInstallSelected installs.
    /// </summary>
    public ObservableCollection<DriverUpdateItem> Updates { get; } = new();
    /// <summary>
    /// Filled from the last vendor scan result; an empty list hides the vendor updates grid.
    /// </summary>
    public ObservableCollection<OemUpdateItem> OemUpdates { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        // The view is obtained and filtered before DataContext is set, so the first binding pass
        // already sees the filtered view.
        _devicesView = CollectionViewSource.GetDefaultView(Devices);
        _devicesView.Filter = DeviceFilter;
        DataContext = this;
        LogHub.Write("BrivaVio запущен.");
        // Auto-scrolls the log to its newest line. The scroll is posted through BeginInvoke so it
        // runs after the list control has processed the change, and on the UI thread whichever
        // thread wrote the line.
        LogHub.Lines.CollectionChanged += (_, _) =>
        {
            // A Clear also raises CollectionChanged, and indexing [^1] on an empty list would
            // throw.
            if (LogHub.Lines.Count == 0)
                return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Guards against the deferred action running when the named control is not
                // available.
                if (LogList == null)
                    return;
                LogList.ScrollIntoView(LogHub.Lines[^1]);
            }));
        };
        // Startup order: download cleanup is started, vendor detection runs synchronously, device
        // inventory is awaited, and the self-update check is started without awaiting so the
        // window stays usable while it runs.
        Loaded += async (_, _) =>
        {
            BackupService.CleanupDownloadsAsync(14);
            LoadOemInfo();
            await RefreshDevicesAsync();
            _ = CheckSelfUpdateAsync();
        };
    }

    /// <summary>
    /// Only these two tool kinds support installation; any other detected tool can scan and be
    /// opened but not install. A null tool yields false, because the null-conditional Kind does not
    /// match the pattern.
    /// </summary>
    private static bool CanInstallWithTool(OemToolInfo? tool)
        => tool?.Kind is OemTool.DellCommandUpdate or OemTool.LenovoSystemUpdate;

    /// <summary>
    /// Detects the vendor, builds a one-line summary for the header, and enables the vendor buttons
    /// according to which tool was found.
    /// </summary>
    private void LoadOemInfo()
    {
        try
        {
            _oemInfo = OemSupportService.Detect();
            OemInfo info = _oemInfo;
            List<string> parts = new();
            // Each part is added only when present. For example, display name "X", model "Y" and
            // serial "7" produce "X Y · serial: 7".
            if (!string.IsNullOrWhiteSpace(info.VendorDisplay))
                parts.Add(info.VendorDisplay + (info.Model.Length > 0 ? " " + info.Model : ""));
            if (info.Serial.Length > 0)
                parts.Add("serial: " + info.Serial);
            if (info.Gpu.Length > 0)
                parts.Add("GPU: " + info.Gpu);
            if (info.Board.Length > 0)
                parts.Add("плата: " + info.Board);

            // With no parts at all, a fixed "vendor not determined" message is shown instead of an
            // empty line.
            string text = parts.Count > 0
                ? string.Join(" · ", parts)
                : "производитель не определён (DIY-сборка)";
            // When a tool is found its name is appended. For the three vendors with known official
            // tools the text instead notes that the tool is missing, and other vendors get no
            // suffix.
            if (info.InstalledTool != null)
                text += " · найден: " + info.InstalledTool.DisplayName;
            else if (info.Vendor is OemVendor.Dell or OemVendor.Lenovo or OemVendor.Hp)
                text += " · официальный инструмент не установлен";

            OemInfoText.Text = text;
            // Scanning and opening need any detected tool; installing additionally needs one of
            // the kinds accepted by CanInstallWithTool.
            OemScanButton.IsEnabled = info.InstalledTool != null;
            OemInstallButton.IsEnabled = CanInstallWithTool(info.InstalledTool);
            OemOpenToolButton.IsEnabled = info.InstalledTool != null;
            LogHub.Write("OEM: " + text);
        }
        catch (Exception ex)
        {
            // On failure the buttons keep their markup defaults, and _oemInfo keeps its earlier
            // value.
            OemInfoText.Text = "не удалось определить производителя: " + ex.Message;
            LogHub.Write("OEM detect: " + ex.Message);
        }
    }

    private void OnOpenOemSupport(object sender, RoutedEventArgs e)
    {
        // SupportUrl is assumed non-null here; only its length is checked.
        if (_oemInfo == null || _oemInfo.SupportUrl.Length == 0)
        {
            LogHub.Write("OEM: страница поддержки не определена.");
            return;
        }
        OpenUrl(_oemInfo.SupportUrl);
    }

    /// <summary>
    /// This async void handler catches everything itself, because an exception escaping an async
    /// void method would go to the dispatcher.
    /// </summary>
    private async void OnRunOemScan(object sender, RoutedEventArgs e)
    {
        if (_oemInfo == null || _oemInfo.InstalledTool == null)
        {
            LogHub.Write("OEM: официальный инструмент не найден.");
            return;
        }
        try
        {
            // The scan button is disabled while the scan runs, to block a second concurrent scan;
            // finally re-derives its state from the tool rather than forcing it on.
            OemScanButton.IsEnabled = false;
            BusyBar.Visibility = Visibility.Visible;
            BusyText.Text = "Сканирую: " + _oemInfo.InstalledTool.DisplayName + "…";
            LogHub.Write("OEM: запускаю сканирование — " + _oemInfo.InstalledTool.DisplayName);
            // The default token means the scan cannot be cancelled from the window.
            OemScanResult result = await OemToolService.RunScanAsync(_oemInfo, default);
            // Only the last 40 output lines are copied into the log, to keep it short.
            foreach (string line in result.Lines.TakeLast(40))
                LogHub.Write("  " + line);
            LogHub.Write("OEM: " + result.Summary);
            if (result.ReportPath != null)
            {
                LogHub.Write("OEM: отчёт: " + result.ReportPath);
                _lastOemReportPath = result.ReportPath;
                // The folder button is enabled only if the report path exists as a directory; a
                // report file path leaves it disabled.
                OemReportFolderButton.IsEnabled = Directory.Exists(result.ReportPath);
            }

            OemUpdates.Clear();
            // A null update list is treated as empty, so the grid is cleared and hidden.
            foreach (OemUpdateItem item in result.Updates ?? Array.Empty<OemUpdateItem>())
                OemUpdates.Add(item);
            OemUpdatesGrid.Visibility = OemUpdates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Enabled when the list has any items; OnOpenOemUpdateLink still checks that a row is
            // actually selected.
            OemUpdateLinkButton.IsEnabled = OemUpdates.Count > 0;
            if (OemUpdates.Count > 0)
                LogHub.Write($"OEM: обновлений вендора в списке: {OemUpdates.Count}.");
        }
        catch (Exception ex)
        {
            LogHub.Write("OEM: ошибка сканирования: " + ex.Message);
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            BusyText.Text = "Готов";
            OemScanButton.IsEnabled = _oemInfo?.InstalledTool != null;
        }
    }

    private async void OnRunOemInstall(object sender, RoutedEventArgs e)
    {
        if (_oemInfo?.InstalledTool == null)
            return;
        // The user must confirm explicitly; any answer other than Yes cancels before anything is
        // changed.
        if (MessageBox.Show(this,
                "Будут установлены ТОЛЬКО драйверы официальным инструментом производителя.\n"
                + "BIOS и прошивки не затрагиваются. Перед установкой будет создана точка восстановления.\n\n"
                + "Продолжить?",
                "BrivaVio — установка драйверов вендора",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            OemInstallButton.IsEnabled = false;
            SetBusy(true, "Точка восстановления перед установкой…");
            // The restore point comes first. If it throws, the catch block is reached and the
            // vendor installer never runs.
            await BackupService.CreateRestorePointAsync();
            LogHub.Write("OEM: точка восстановления создана, запускаю установку драйверов.");
            SetBusy(true, "Установка: " + _oemInfo.InstalledTool.DisplayName + "…");
            OemScanResult result = await OemToolService.RunInstallDriversAsync(_oemInfo, default);
            // Only the last 30 lines of installer output are copied into the log.
            foreach (string line in result.Lines.TakeLast(30))
                LogHub.Write("  " + line);
            LogHub.Write("OEM: " + result.Summary);
        }
        catch (Exception ex)
        {
            LogHub.Write("OEM: ошибка установки: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
            // Re-evaluated rather than simply re-enabled, matching the rule used in LoadOemInfo.
            OemInstallButton.IsEnabled = CanInstallWithTool(_oemInfo?.InstalledTool);
        }
    }

    /// <summary>
    /// Keeps the link button tied to having an update row selected.
    /// </summary>
    private void OnOemUpdateSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        OemUpdateLinkButton.IsEnabled = OemUpdatesGrid.SelectedItem is OemUpdateItem;

    private void OnOpenOemUpdateLink(object sender, RoutedEventArgs e)
    {
        if (OemUpdatesGrid.SelectedItem is not OemUpdateItem item)
        {
            LogHub.Write("OEM: выберите обновление в списке.");
            return;
        }
        // Build can return blank for sources it cannot map. That case is logged with the source
        // and id so it can be diagnosed.
        string url = OemUpdateLinks.Build(item);
        if (string.IsNullOrWhiteSpace(url))
        {
            LogHub.Write($"OEM: для «{item.Title}» ссылка не строится (источник {item.Source}, id={item.Id}).");
            return;
        }
        LogHub.Write("OEM: открываю " + url);
        OpenUrl(url);
    }

    private void OnOpenOemReportFolder(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_lastOemReportPath) || !Directory.Exists(_lastOemReportPath))
        {
            LogHub.Write("OEM: папка отчёта ещё не создана.");
            return;
        }
        // With shell execute, a folder path opens in the default file manager.
        Process.Start(new ProcessStartInfo { FileName = _lastOemReportPath, UseShellExecute = true });
    }

    private void OnOpenOemTool(object sender, RoutedEventArgs e)
    {
        // LaunchTarget is preferred: it is handed to explorer.exe as an argument. Path is used
        // only if it points to an existing file, and otherwise nothing is started.
        OemToolInfo? tool = _oemInfo?.InstalledTool;
        if (tool == null)
            return;
        try
        {
            if (!string.IsNullOrWhiteSpace(tool.LaunchTarget))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = tool.LaunchTarget,
                    UseShellExecute = true
                });
                LogHub.Write("OEM: открываю " + tool.DisplayName);
                return;
            }
            if (!string.IsNullOrWhiteSpace(tool.Path) && File.Exists(tool.Path))
            {
                Process.Start(new ProcessStartInfo { FileName = tool.Path, UseShellExecute = true });
                LogHub.Write("OEM: открываю " + tool.DisplayName);
                return;
            }
            LogHub.Write("OEM: не удалось найти точку запуска " + tool.DisplayName);
        }
        catch (Exception ex)
        {
            LogHub.Write("OEM: ошибка запуска инструмента: " + ex.Message);
        }
    }

    private void OnCopyOemSerial(object sender, RoutedEventArgs e)
    {
        // A missing vendor info object and an empty serial both end in the same "not determined"
        // message.
        string serial = _oemInfo?.Serial ?? "";
        if (serial.Length == 0)
        {
            LogHub.Write("OEM: серийный номер не определён.");
            return;
        }
        // Clipboard access can fail while another process holds the clipboard, so the error is
        // logged instead of being thrown.
        try
        {
            Clipboard.SetText(serial);
            LogHub.Write("OEM: серийный номер скопирован в буфер обмена.");
        }
        catch (Exception ex)
        {
            LogHub.Write("OEM: не удалось скопировать серийник: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs fire-and-forget from the Loaded handler, so it catches every exception itself;
    /// otherwise the fault would go unobserved.
    /// </summary>
    private async Task CheckSelfUpdateAsync()
    {
        try
        {
            _pendingUpdate = await SelfUpdateService.CheckAsync();
            if (_pendingUpdate == null)
                return;
            // The button is updated through the dispatcher, so it runs on the UI thread even if
            // the await resumed elsewhere.
            await Dispatcher.InvokeAsync(() =>
            {
                SelfUpdateButton.Content = "ОБНОВИТЬ до " + _pendingUpdate.Version;
                SelfUpdateButton.Visibility = Visibility.Visible;
            });
        }
        catch (Exception ex)
        {
            LogHub.Write("Проверка обновления приложения: " + ex.Message);
        }
    }

    private async void OnSelfUpdate(object sender, RoutedEventArgs e)
    {
        // Snapshots the pending update so the dialog and the download use the same object.
        SelfUpdateInfo? info = _pendingUpdate;
        if (info == null)
            return;
        // The prompt shows the version and release notes, and the download starts only on Yes.
        if (MessageBox.Show(this,
                $"Скачать и установить BrivaVio {info.Version}?\n\n{info.Notes}\n\nПриложение перезапустится.",
                "BrivaVio — обновление",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        SetBusy(true, "Скачивание обновления…");
        try
        {
            // Progress created on the UI thread posts its callbacks back to that thread. The cast
            // truncates while the format rounds, so 42.7 sets the bar to 42 but shows "43%".
            Progress<double> progress = new(pct =>
                SetProgressPercent((int)pct, $"Скачивание обновления {info.Version}… {pct:F0}%"));
            string? newExe = await SelfUpdateService.DownloadAsync(info, progress);
            // A null path means the download failed; the user is warned and finally resets the
            // busy bar.
            if (newExe == null)
            {
                MessageBox.Show(this, "Не удалось скачать обновление. Попробуй позже.", "BrivaVio",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SetBusy(false, "Перезапуск для обновления…");
            // The application shuts down only when ApplyAndRestart reports success; otherwise the
            // window stays open.
            if (SelfUpdateService.ApplyAndRestart(newExe))
                Application.Current.Shutdown();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Shows or hides the busy bar and sets the status text. It can be called from any thread: off
    /// the UI thread it re-posts itself through the dispatcher and returns at once, so the change
    /// happens later.
    /// </summary>
    private void SetBusy(bool busy, string? text = null)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => SetBusy(busy, text)));
            return;
        }
        // The controls may be missing if this is called when the window has no loaded content.
        if (BusyBar == null || BusyText == null)
            return;
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (busy)
        {
            // Busy mode is always indeterminate with the value reset, so a previous percentage
            // does not remain visible.
            BusyBar.IsIndeterminate = true;
            BusyBar.Value = 0;
        }
        // Without explicit text, busy shows "Выполняется…" and idle shows "Готов".
        BusyText.Text = text ?? (busy ? "Выполняется…" : "Готов");
    }

    /// <summary>
    /// Switches the bar to determinate 0–100 mode. Out-of-range input is clamped, so 120 shows as
    /// 100 and -5 as 0.
    /// </summary>
    private void SetProgressPercent(int percent, string text)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => SetProgressPercent(percent, text)));
            return;
        }
        if (BusyBar == null || BusyText == null)
            return;
        BusyBar.Visibility = Visibility.Visible;
        BusyBar.IsIndeterminate = false;
        BusyBar.Maximum = 100;
        BusyBar.Value = Math.Clamp(percent, 0, 100);
        BusyText.Text = text;
    }

    /// <summary>
    /// Count-based progress. Maximum is at least 1, so total 0 still gives a valid range. For
    /// example, (3, 10, "Copy") shows "Copy 3/10", while a total of 0 shows only the text.
    /// </summary>
    private void SetProgress(int current, int total, string text)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => SetProgress(current, total, text)));
            return;
        }
        if (BusyBar == null || BusyText == null)
            return;
        BusyBar.Visibility = Visibility.Visible;
        BusyBar.IsIndeterminate = false;
        BusyBar.Maximum = Math.Max(1, total);
        BusyBar.Value = Math.Clamp(current, 0, BusyBar.Maximum);
        BusyText.Text = total > 0 ? $"{text} {current}/{total}" : text;
    }

    /// <summary>
    /// Predicate for the device view. All active filters must pass: problem-only, third-party-only,
    /// then a free-text search.
    /// </summary>
    private bool DeviceFilter(object item)
    {
        if (item is not DriverDevice device)
            return false;
        // The checkboxes are accessed null-conditionally because the filter can run before the
        // named controls exist; a missing control counts as unchecked.
        if (ProblemOnly?.IsChecked == true && !device.IsProblem)
            return false;
        if (ThirdPartyOnly?.IsChecked == true)
        {
            string manufacturer = device.Manufacturer;
            // Third-party mode hides devices whose manufacturer contains "Microsoft" (any case) or
            // starts with "(".
            if (manufacturer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
                || manufacturer.StartsWith('('))
                return false;
        }
        // The query is trimmed, so whitespace alone matches everything. A non-empty query matches
        // a case-insensitive substring of any of the six fields.
        string? query = SearchBox?.Text?.Trim();
        return string.IsNullOrEmpty(query)
            || device.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || device.DeviceClass.Contains(query, StringComparison.OrdinalIgnoreCase)
            || device.Manufacturer.Contains(query, StringComparison.OrdinalIgnoreCase)
            || device.DriverVersion.Contains(query, StringComparison.OrdinalIgnoreCase)
            || device.HardwareId.Contains(query, StringComparison.OrdinalIgnoreCase)
            || device.DeviceId.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => RefreshFilter();

    private void OnFilterChanged(object sender, RoutedEventArgs e)
        => RefreshFilter();

    /// <summary>
    /// Refresh re-runs DeviceFilter on every device; the status line is then recounted from the new
    /// view.
    /// </summary>
    private void RefreshFilter()
    {
        _devicesView.Refresh();
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        if (StatusText == null)
            return;
        int problems = Devices.Count(d => d.IsProblem);
        // The "shown" count enumerates the filtered view, while the device and problem counts use
        // the full Devices list.
        StatusText.Text = $"Устройств: {Devices.Count} · показано: {_devicesView.Cast<object>().Count()} "
            + $"· проблемных: {problems} · обновлений: {Updates.Count}";
    }

    /// <summary>
    /// Loads the device inventory and replaces the list. There is no catch here, so a failing load
    /// reaches the caller, but finally still resets the busy bar.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        SetBusy(true, "Инвентаризация устройств…");
        try
        {
            LogHub.Write("Инвентаризация устройств...");
            List<DriverDevice> devices = await DeviceInventory.LoadAsync();
            // Clear then Add raises one change per item, and the view applies the filter to each
            // device as it arrives.
            Devices.Clear();
            foreach (DriverDevice device in devices)
                Devices.Add(device);
            LogHub.Write($"Устройств найдено: {devices.Count}.");
            int problems = devices.Count(d => d.IsProblem);
            // The problem count is logged together with a hint to use the problem-only filter.
            LogHub.Write(problems > 0
                ? $"⚠ Проблемных устройств: {problems} — включи фильтр «Только проблемные»."
                : "Проблемных устройств нет.");
            UpdateStatus();
            SetBusy(false, $"Устройств: {devices.Count}");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnRefreshDevices(object sender, RoutedEventArgs e)
    {
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Global driver search through Windows Update. The result replaces the current update list and
    /// any selections made earlier.
    /// </summary>
    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "Поиск обновлений в Windows Update…");
        try
        {
            LogHub.Write("Поиск обновлений драйверов в Windows Update...");
            List<DriverUpdateItem> found = await WindowsUpdateService.FindDriverUpdatesAsync();
            Updates.Clear();
            foreach (DriverUpdateItem update in found)
                Updates.Add(update);
            LogHub.Write(found.Count == 0
                ? "Windows Update: обновлений драйверов нет."
                : $"Windows Update: найдено {found.Count} обновлений. Отметьте нужные и нажмите «Установить выбранные».");
            UpdateStatus();
            SetBusy(false, found.Count == 0 ? "Обновлений нет" : $"Найдено обновлений: {found.Count}");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnInstallSelected(object sender, RoutedEventArgs e)
    {
        // The selection is captured before the confirmation dialog, so the installed set is
        // exactly what was checked when the button was pressed.
        List<DriverUpdateItem> selected = Updates.Where(u => u.IsSelected).ToList();
        if (selected.Count == 0)
        {
            LogHub.Write("Ничего не выбрано.");
            return;
        }
        if (MessageBox.Show(
                $"Установить обновления ({selected.Count})?\n\nСначала будут созданы бэкап драйверов и точка восстановления.",
                "BrivaVio", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // Order matters: driver export, then restore point, then installation. If either
            // backup step throws, the install call is never reached.
            SetBusy(true, "Бэкап драйверов…");
            await BackupService.ExportDriversAsync();
            SetBusy(true, "Точка восстановления…");
            await BackupService.CreateRestorePointAsync();
            SetBusy(true, "Скачивание обновлений…");
            // The stage callback updates the busy text; SetBusy marshals to the UI thread if the
            // service reports from a worker thread.
            LogHub.Write(await WindowsUpdateService.InstallAsync(selected, stage => SetBusy(true, stage)));
            LogHub.Write("Рекомендуется перезагрузка, если установка этого требует.");
            SetBusy(false, "Установка завершена");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnBackupDrivers(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "Бэкап драйверов…");
        try
        {
            await BackupService.ExportDriversAsync();
            SetBusy(false, "Бэкап готов");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnCreateRestorePoint(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "Создание точки восстановления…");
        try
        {
            await BackupService.CreateRestorePointAsync();
            SetBusy(false, "Точка восстановления готова");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Installs a driver from an INF, or from a CAB/MSU archive that contains exactly one INF. A
    /// restore point is created before installing.
    /// </summary>
    private async void OnRestoreFromInf(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the backup folder when it exists, so drivers exported by this
        // program are easy to pick; otherwise it starts in the Windows folder.
        OpenFileDialog dialog = new()
        {
            Title = "Выберите INF-файл драйвера (или CAB/MSU из каталога)",
            Filter = "Драйвер (INF/CAB/MSU)|*.inf;*.cab;*.msu|INF (*.inf)|*.inf|CAB/MSU (*.cab;*.msu)|*.cab;*.msu|Все файлы (*.*)|*.*",
            InitialDirectory = Directory.Exists(BackupService.BackupRoot)
                ? BackupService.BackupRoot
                : Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
            return;

        string path = dialog.FileName;
        // The extension is lowercased so ".CAB" and ".Msu" take the archive path too.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".cab" or ".msu")
        {
            SetBusy(true, "Распаковка архива с драйвером…");
            try
            {
                (string folder, List<string> infFiles) = await BackupService.ExpandCabAsync(path);
                // With no INF in the archive, the extracted folder is opened and the operation
                // stops.
                if (infFiles.Count == 0)
                {
                    LogHub.Write("В архиве не найдено INF-файлов: " + folder);
                    MessageBox.Show(this, "В архиве не найдено INF-файлов. Открываю папку.", "BrivaVio",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    OpenFolder(folder);
                    return;
                }
                // With several INF files the right one cannot be chosen automatically, so the
                // folder is opened for a manual pick through the same command.
                if (infFiles.Count > 1)
                {
                    LogHub.Write($"Найдено INF-файлов: {infFiles.Count}. Выберите нужный через «Восстановить из INF…».");
                    MessageBox.Show(this,
                        $"В архиве {infFiles.Count} INF-файлов. Папка открыта — выберите нужный INF вручную.",
                        "BrivaVio", MessageBoxButton.OK, MessageBoxImage.Information);
                    OpenFolder(folder);
                    return;
                }
                path = infFiles[0];
                LogHub.Write("Найден INF: " + path);
            }
            finally
            {
                // The busy bar is cleared before the confirmation dialog, because the user may
                // still decline.
                SetBusy(false);
            }
        }

        if (MessageBox.Show("Установить драйвер из файла?\n\n" + path + "\n\nБудет создана точка восстановления.",
                "BrivaVio — откат/восстановление",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        SetBusy(true, "Восстановление драйвера…");
        try
        {
            // The restore point is awaited first; if it throws, the INF is not installed.
            await BackupService.CreateRestorePointAsync();
            await BackupService.InstallInfAsync(path);
            SetBusy(false, "Драйвер установлен");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The directory is created first, so opening a folder that does not exist yet still shows an
    /// empty folder instead of failing.
    /// </summary>
    private static void OpenFolder(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogHub.Write("Не удалось открыть папку: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks for a target folder and options, then builds the offline driver pack and reports its
    /// phases on the busy bar.
    /// </summary>
    private async void OnCreateOfflinePack(object sender, RoutedEventArgs e)
    {
        OfflinePackDialog dialog = new() { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        SetBusy(true, "Создание офлайн-пакета драйверов…");
        try
        {
            // Maps pack progress to the bar in three ways: the three named phases treat Current as
            // a percentage, Total of 1 or less shows only indeterminate text, and anything else
            // shows a count.
            Progress<PackProgress> progress = new(p =>
            {
                string name = string.IsNullOrWhiteSpace(p.Name) ? "" : " " + p.Name;
                // For example, phase "Копирование" with Current 57 shows the bar at 57% with
                // "Копирование 57%".
                if (p.Phase is "Перенос" or "Копирование" or "ZIP…")
                {
                    SetProgressPercent(p.Current, $"{p.Phase}{name} {p.Current}%");
                    return;
                }
                if (p.Total <= 1)
                {
                    SetBusy(true, p.Phase + name);
                    return;
                }
                // For example, Current 4 and Total 20 show "phase name 4/20".
                SetProgress(p.Current, p.Total, p.Phase + name);
            });
            LogHub.Write("Результат: "
                + await BackupService.CreateOfflinePackAsync(dialog.TargetFolder, dialog.Options, progress));
            SetBusy(false, "Офлайн-пакет готов");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OnOpenBackupFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // Created first so the shell has a folder to open even before any backup exists.
            Directory.CreateDirectory(BackupService.BackupRoot);
            Process.Start(new ProcessStartInfo { FileName = BackupService.BackupRoot, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogHub.Write("Не удалось открыть папку: " + ex.Message);
        }
    }

    /// <summary>
    /// Chooses a vendor download page for an update: the first selected update, otherwise the first
    /// update. If a device is selected in the grid, its name and manufacturer drive the match
    /// instead of the update text.
    /// </summary>
    private void OnOpenVendorForSelected(object sender, RoutedEventArgs e)
    {
        DriverUpdateItem? update = Updates.FirstOrDefault(u => u.IsSelected) ?? Updates.FirstOrDefault();
        if (update == null)
        {
            LogHub.Write("Нет обновлений для определения вендора.");
            return;
        }
        DriverDevice? device = DevicesGrid?.SelectedItem as DriverDevice;
        string text = device != null
            ? (device.Name + " " + device.Manufacturer).ToLowerInvariant()
            : (update.Title + " " + update.Publisher + " " + update.HardwareId).ToLowerInvariant();

        string url;
        // The lowercase substring checks run in written order and the first hit wins, so text
        // containing several vendor names opens the earlier site.
        if (text.Contains("nvidia"))
            url = "https://www.nvidia.com/Download/index.aspx";
        else if (text.Contains("amd") || text.Contains("advanced micro"))
            url = "https://www.amd.com/en/support";
        else if (text.Contains("intel"))
            url = "https://www.intel.com/content/www/us/en/download-center/home.html";
        else if (text.Contains("realtek"))
            url = "https://www.realtek.com/Download/List?cate_id=584";
        else if (text.Contains("mediatek"))
            url = "https://www.mediatek.com/";
        else if (text.Contains("qualcomm"))
            url = "https://www.qualcomm.com/support";
        else
        {
            // Falls back to a catalog search on the hardware ID, or on the title when the ID is
            // blank. Escaping keeps characters such as & and \ in IDs from breaking the query
            // string.
            string query = Uri.EscapeDataString(
                string.IsNullOrWhiteSpace(update.HardwareId) ? update.Title : update.HardwareId);
            url = "https://www.catalog.update.microsoft.com/Search.aspx?q=" + query;
        }
        LogHub.Write("Вендор для «" + update.Title + "»: открываю " + url);
        OpenUrl(url);
    }

    /// <summary>
    /// Runs the global Windows Update search, then keeps only offers whose hardware ID relates to
    /// the selected device. If nothing matches, all found offers are shown instead.
    /// </summary>
    private async void OnFindDriverForDevice(object sender, RoutedEventArgs e)
    {
        if (DevicesGrid?.SelectedItem is not DriverDevice device)
        {
            LogHub.Write("Выберите устройство в списке слева.");
            return;
        }
        SetBusy(true, "Поиск драйвера для «" + device.Name + "»…");
        try
        {
            LogHub.Write($"Поиск драйвера в Windows Update для «{device.Name}» ({device.HardwareId})...");
            List<DriverUpdateItem> found = await WindowsUpdateService.FindDriverUpdatesAsync();
            Updates.Clear();
            string hw = device.HardwareId;
            string devId = device.DeviceId;
            List<DriverUpdateItem> matches = found.Where(u =>
            {
                // Offers without a hardware ID can never match.
                if (string.IsNullOrWhiteSpace(u.HardwareId))
                    return false;
                string updateHw = u.HardwareId;
                // Containment is tested both ways: a device ID "A&B" matches an offer ID "A&B&C",
                // and the reverse also matches.
                if (!string.IsNullOrWhiteSpace(hw)
                    && (updateHw.Contains(hw, StringComparison.OrdinalIgnoreCase)
                        || hw.Contains(updateHw, StringComparison.OrdinalIgnoreCase)))
                    return true;
                // The instance device ID is a secondary check, used only when the hardware ID test
                // fails.
                return !string.IsNullOrWhiteSpace(devId)
                    && updateHw.Contains(devId, StringComparison.OrdinalIgnoreCase);
            }).ToList();

            // Falling back to the full list means the grid is never left empty when the search
            // found something.
            foreach (DriverUpdateItem update in matches.Count > 0 ? matches : found)
                Updates.Add(update);
            UpdateStatus();

            if (matches.Count > 0)
                LogHub.Write($"Windows Update: найдено {matches.Count} обновлений для «{device.Name}».");
            else if (found.Count > 0)
                LogHub.Write($"Для «{device.Name}» совпадений в WU нет; показаны все найденные ({found.Count}). "
                    + "Попробуй «Каталог Microsoft (HWID)».");
            else
                LogHub.Write("Windows Update: обновлений драйверов нет. Попробуй «Каталог Microsoft (HWID)».");

            // For devices whose name or manufacturer contains the vendor string, the latest driver
            // is also looked up through NvidiaDriverService.
            if (device.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                || device.Manufacturer.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
            {
                NvidiaDriverService.NvidiaDriverInfo? latest =
                    await NvidiaDriverService.LookupLatestAsync(device.Name);
                if (latest != null)
                {
                    // The installed driver version is converted to the vendor's numbering for
                    // comparison. If conversion fails, the raw version is shown and no
                    // newer/current verdict is given.
                    string? installed = NvidiaDriverService.TryConvertToNvidiaVersion(device.DriverVersion);
                    string installedText = installed == null
                        ? device.DriverVersion
                        : installed + " (" + device.DriverVersion + ")";
                    string verdict = installed == null
                        ? ""
                        : NvidiaDriverService.IsNewer(latest.Version, installed)
                            ? "\n\n→ Доступно обновление."
                            : "\n\n→ Установлена актуальная версия.";
                    // The details page opens only on Yes.
                    if (MessageBox.Show(
                            $"NVIDIA: актуальный драйвер {latest.Version} (Release {latest.Release}, {latest.Name}).\n\n"
                            + $"Установлено: {installedText}{verdict}\n\n"
                            + "Открыть страницу драйвера на сайте NVIDIA?",
                            "BrivaVio — NVIDIA",
                            MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        OpenUrl(latest.DetailsUrl);
                }
            }
            SetBusy(false, matches.Count > 0 ? $"Найдено для устройства: {matches.Count}" : "Совпадений нет");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Opens the catalog search dialog using the hardware ID of the selected device, falling back
    /// to its device ID. With no device selected, it uses the first selected update, then the first
    /// update.
    /// </summary>
    private void OnOpenMsCatalog(object sender, RoutedEventArgs e)
    {
        string? hardwareId;
        if (DevicesGrid?.SelectedItem is DriverDevice device)
            hardwareId = string.IsNullOrWhiteSpace(device.HardwareId) ? device.DeviceId : device.HardwareId;
        else
            hardwareId = Updates.FirstOrDefault(u => u.IsSelected)?.HardwareId
                ?? Updates.FirstOrDefault()?.HardwareId;

        if (string.IsNullOrWhiteSpace(hardwareId))
        {
            LogHub.Write("Выберите устройство (или обновление) — нужен Hardware ID для каталога.");
            return;
        }
        string query = hardwareId;
        // The ID is cut at "&SUBSYS" and then at "&REV" to get a broader query, so
        // "X&SUBSYS_Y&REV_Z" becomes "X" and "X&REV_Z" becomes "X". The cut > 0 test ignores a
        // match at position 0, which would leave an empty query.
        int cut = query.IndexOf("&SUBSYS", StringComparison.OrdinalIgnoreCase);
        if (cut > 0)
            query = query.Substring(0, cut);
        cut = query.IndexOf("&REV", StringComparison.OrdinalIgnoreCase);
        if (cut > 0)
            query = query.Substring(0, cut);
        query = query.Trim();
        LogHub.Write("Каталог Microsoft (HWID «" + query + "»): открываю окно поиска…");
        new CatalogDialog(query) { Owner = this }.ShowDialog();
    }

    private void OnOpenNvidia(object sender, RoutedEventArgs e)
        => OpenUrl("https://www.nvidia.com/Download/index.aspx");

    private void OnOpenAmd(object sender, RoutedEventArgs e)
        => OpenUrl("https://www.amd.com/en/support");

    private void OnOpenIntel(object sender, RoutedEventArgs e)
        => OpenUrl("https://www.intel.com/content/www/us/en/download-center/home.html");

    /// <summary>
    /// Opens the URL with the default handler; failures are logged instead of being thrown.
    /// </summary>
    private void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogHub.Write("Не удалось открыть ссылку: " + ex.Message);
        }
    }

    /// <summary>
    /// Exports devices and updates to one semicolon-separated file. A type column tells device rows
    /// from update rows.
    /// </summary>
    private void OnExportCsv(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dialog = new()
        {
            Title = "Экспорт списка BrivaVio",
            Filter = "CSV-файл (*.csv)|*.csv",
            FileName = $"brivavio-{DateTime.Now:yyyyMMdd-HHmm}.csv"
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            StringBuilder csv = new();
            csv.AppendLine("type;name;class;version;date;manufacturer;status;hardware_id;device_id");
            foreach (DriverDevice d in Devices)
                csv.AppendLine($"device;{Escape(d.Name)};{Escape(d.DeviceClass)};{Escape(d.DriverVersion)};"
                    + $"{Escape(d.DriverDate)};{Escape(d.Manufacturer)};{Escape(d.Status)};"
                    + $"{Escape(d.HardwareId)};{Escape(d.DeviceId)}");
            foreach (DriverUpdateItem u in Updates)
                csv.AppendLine($"update;{Escape(u.Title)};{Escape(u.DriverClass)};{Escape(u.Version)};"
                    + $"{Escape(u.Date)};{Escape(u.Publisher)};{u.SizeMb} MB");
            // Encoding.UTF8 makes File.WriteAllText write a byte-order mark before the text.
            File.WriteAllText(dialog.FileName, csv.ToString(), Encoding.UTF8);
            LogHub.Write("CSV сохранён: " + dialog.FileName);
        }
        catch (Exception ex)
        {
            LogHub.Write("Ошибка экспорта: " + ex.Message);
        }
    }

    /// <summary>
    /// Quotes a field only when it contains the separator or a double quote, and doubles any inner
    /// quotes. For example, a"b;c becomes "a""b;c".
    /// </summary>
    private static string Escape(string value)
    {
        if (!value.Contains(';') && !value.Contains('"'))
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Builds a text report from devices, updates, vendor info and vendor updates. Success and
    /// failure are each shown both in the log and in a message box.
    /// </summary>
    private void OnExportReport(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dialog = new()
        {
            Title = "Экспорт отчёта BrivaVio",
            Filter = "Текстовый файл (*.txt)|*.txt",
            FileName = ReportService.SuggestedName()
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // The vendor update list is copied with ToList, so the report builder gets a plain
            // list rather than the bound collection.
            string report = ReportService.BuildReport(Devices, Updates, _oemInfo, OemUpdates.ToList());
            ReportService.Save(dialog.FileName, report);
            LogHub.Write("Отчёт сохранён: " + dialog.FileName);
            MessageBox.Show(this, "Отчёт сохранён:\n" + dialog.FileName, "BrivaVio",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LogHub.Write("Ошибка экспорта отчёта: " + ex.Message);
            MessageBox.Show(this, "Не удалось сохранить отчёт: " + ex.Message, "BrivaVio",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
