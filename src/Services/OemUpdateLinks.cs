using System.Text.RegularExpressions;

namespace BrivaVio.Services;

/// <summary>
/// Ссылка на страницу обновления производителя по записи из отчёта OEM-инструмента.
/// </summary>
public static class OemUpdateLinks
{
    /// <summary>
    /// Returns "" when no link can be built: a blank Id, an unknown source, or an HP Id that is
    /// not a SoftPaq number.
    /// </summary>
    public static string Build(OemUpdateItem item)
    {
        var id = item.Id.Trim();
        if (id.Length == 0) return "";
        if (item.Source.StartsWith("HP", StringComparison.OrdinalIgnoreCase))
        {
            // SoftPaqs sit in 500-wide folders: sp140123 is under sp140001-140500.
            var m = Regex.Match(id, @"^(?:sp)?(\d+)$", RegexOptions.IgnoreCase);
            if (!m.Success || !long.TryParse(m.Groups[1].Value, out var number) || number < 1) return "";
            var low = (number - 1) / 500 * 500 + 1;
            return $"https://ftp.hp.com/pub/softpaq/sp{low}-{low + 499}/sp{number}.html";
        }
        if (item.Source.StartsWith("Dell", StringComparison.OrdinalIgnoreCase))
            return "https://www.dell.com/support/home/drivers/driversdetails?driverid=" + id;
        if (item.Source.StartsWith("Lenovo", StringComparison.OrdinalIgnoreCase))
            return "https://pcsupport.lenovo.com/search?query=" + Uri.EscapeDataString(id);
        return "";
    }
}
