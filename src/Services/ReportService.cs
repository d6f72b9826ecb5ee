/*
 * Builds one plain-text report from the device list, the Windows Update items, the optional OEM
 * info and the OEM tool's updates. Sections come in a fixed order: header, computer, devices,
 * Windows Update, then the vendor tool. Each device or update becomes one indented line of
 * pipe-separated fields. Save writes the report as UTF-8 with a BOM.
 */
using System.IO;
using System.Text;
using BrivaVio.Models;

namespace BrivaVio.Services;

/// <summary>
/// Текстовый отчёт о ПК, устройствах и найденных обновлениях.
/// </summary>
public static class ReportService
{
    /// <summary>
    /// The local time, down to the minute, keeps file names from separate runs apart.
    /// </summary>
    public static string SuggestedName() => $"brivavio-report-{DateTime.Now:yyyyMMdd-HHmm}.txt";

    public static string BuildReport(IEnumerable<DriverDevice> devices, IEnumerable<DriverUpdateItem> updates,
        OemInfo? oem, IReadOnlyList<OemUpdateItem> oemUpdates)
    {
        // The inputs are materialized once, because each is both counted and then enumerated.
        var list = devices.ToList();
        var problems = list.Where(d => d.IsProblem).ToList();
        var wu = updates.ToList();
        var sb = new StringBuilder();

        sb.AppendLine("BrivaVio — отчёт о драйверах");
        sb.AppendLine($"Дата: {DateTime.Now:dd.MM.yyyy HH:mm}");
        sb.AppendLine("Компьютер: " + Environment.MachineName);
        sb.AppendLine("ОС: " + Environment.OSVersion.VersionString);

        Section(sb, "Компьютер");
        // An Unknown vendor still lists its fields below this line when oem is not null; a null
        // oem prints only this line.
        if (oem == null || oem.Vendor == OemVendor.Unknown)
            sb.AppendLine("Производитель не определён.");
        if (oem != null)
        {
            sb.AppendLine($"Производитель: {oem.VendorDisplay}");
            sb.AppendLine($"Модель: {oem.Model}");
            sb.AppendLine($"Серийный номер: {oem.Serial}");
            sb.AppendLine($"Плата: {oem.Board}");
            sb.AppendLine($"Видеокарта: {oem.Gpu}");
            sb.AppendLine("Инструмент производителя: " + (oem.InstalledTool?.DisplayName ?? "не найден"));
            sb.AppendLine($"Страница поддержки: {oem.SupportUrl}");
        }

        Section(sb, $"Устройства: {list.Count}, проблемных: {problems.Count}");
        sb.AppendLine("Проблемные устройства:");
        if (problems.Count == 0) sb.AppendLine("  нет");
        // Problem devices appear twice, once here and again in the full list below.
        foreach (var d in problems) Device(sb, d);
        sb.AppendLine();
        sb.AppendLine("Все устройства:");
        if (list.Count == 0) sb.AppendLine("  нет");
        foreach (var d in list) Device(sb, d);

        Section(sb, $"Windows Update: {wu.Count}");
        if (wu.Count == 0) sb.AppendLine("  обновлений нет");
        foreach (var u in wu)
            sb.AppendLine($"  {u.Title} | {u.DriverClass} | {u.Version} | {u.Date} | {u.Publisher} | {u.SizeMb} МБ | {u.HardwareId}");

        Section(sb, $"Инструмент производителя: {oemUpdates.Count}");
        if (oemUpdates.Count == 0) sb.AppendLine("  обновлений нет");
        foreach (var u in oemUpdates)
            sb.AppendLine($"  {u.Title} | {u.Version} | {u.Category} | {u.Source} | {u.Id}");
        return sb.ToString();
    }

    /// <summary>
    /// Every section starts with a blank line, which sets it apart from the previous section.
    /// </summary>
    private static void Section(StringBuilder sb, string title)
    {
        sb.AppendLine();
        sb.AppendLine("== " + title + " ==");
    }

    private static void Device(StringBuilder sb, DriverDevice d) =>
        sb.AppendLine($"  {d.Name} | {d.DeviceClass} | {d.DriverVersion} | {d.DriverDate} | {d.Manufacturer} | {d.Status} | {d.HardwareId}");

    /// <summary>Encoding.UTF8 writes a BOM, as the CSV export and the pack's README.txt do.</summary>
    public static void Save(string path, string report) => File.WriteAllText(path, report, Encoding.UTF8);
}
