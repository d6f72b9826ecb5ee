using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace BrivaVio.Services;

/// <summary>
/// Служба, которая отвечает за поиск актуальных драйверов NVIDIA через официальные API NVIDIA.
/// </summary>
public static class NvidiaDriverService
{
    /// <summary>
    /// Общий HTTP-клиент. Драйвер-сайты отвечают нестабильно, поэтому жёсткий
    /// тайм-аут обязателен — иначе один зависший запрос заморозит всё окно
    /// проверки обновлений.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
/// URL для получения списка продуктов NVIDIA
/// </summary>
    private const string LookupXmlUrl = "https://www.nvidia.com/Download/API/lookupValueSearch.aspx?TypeID=3";

    /// <summary>
/// URL для поиска драйвера по параметрам продукта и ОС
/// </summary>
    private const string DriverLookupUrl = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php?func=DriverManualLookup&psid={0}&pfid={1}&osID={2}&languageCode=1033&isWHQL=1&dch=1&sort1=0&numberOfResults=2";

    /// <summary>
/// ID ОС Windows x64
/// </summary>
    private const int OsIdWindows64 = 57;

    /// <summary>
    /// Кэш каталога продуктов NVIDIA. Каталог большой, поэтому
    /// загружаем его один раз за сессию.
    /// </summary>
    private static List<NvidiaProduct>? _products;

    /// <summary>
/// Асинхронно ищет последнюю версию драйвера NVIDIA для указанного устройства
/// </summary>
/// <param name="deviceName">Имя устройства для поиска</param>
/// <returns>Информация о драйвере или null, если драйвер не найден</returns>
    public static async Task<NvidiaDriverInfo?> LookupLatestAsync(string deviceName)
    {
        // Every failure, including timeouts, non-success status codes and malformed JSON, is
        // logged and turned into null. Callers therefore only ever get a result or null.
        try
        {
            var product = await MatchProductAsync(deviceName);
            if (product is null)
            {
                LogHub.Write($"NVIDIA: не удалось сопоставить устройство «{deviceName}» с каталогом продуктов.");
                return null;
            }

            // Invariant culture keeps the numeric IDs free of locale-specific formatting in the
            // query string.
            var url = string.Format(CultureInfo.InvariantCulture, DriverLookupUrl, product.Psid, product.Pfid, OsIdWindows64);
            var body = await Http.GetStringAsync(url);

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing or empty "IDS" array means there is no driver for this product. If "IDS"
            // is not an array, GetArrayLength throws and the catch below returns null.
            if (!root.TryGetProperty("IDS", out var ids) || ids.GetArrayLength() == 0)
            {
                LogHub.Write($"NVIDIA: сервис не вернул драйверов для «{product.Name}».");
                return null;
            }

            // Only the first returned entry is used.
            var info = ids[0];
            if (!info.TryGetProperty("downloadInfo", out var d))
                return null;

            // Строки внутри downloadInfo. Имена файлов URL-закодированы
            // (`%5cpackages%5c...`) — без раскодирования ссылка не откроется.
            string Get(string key) => d.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
            // Missing keys come back as empty strings, so every field is non-null but may be
            // empty.
            var result = new NvidiaDriverInfo(
                Version: Get("Version"),
                Release: Get("Release"),
                Name: Uri.UnescapeDataString(Get("Name")),
                DownloadUrl: Get("DownloadURL"),
                DetailsUrl: Get("DetailsURL"));

            LogHub.Write($"NVIDIA: «{product.Name}» — актуальный драйвер {result.Version} (Release {result.Release}, {result.Name}). " +
                         $"Страница: {result.DetailsUrl}");
            return result;
        }
        catch (Exception ex)
        {
            LogHub.Write($"NVIDIA: ошибка запроса: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Сопоставляет имя устройства с записью из каталога NVIDIA.
    /// </summary>
    private static async Task<NvidiaProduct?> MatchProductAsync(string deviceName)
    {
        // The empty list from a failed download is cached too, so later calls in the same session
        // return null without retrying.
        _products ??= await LoadProductsAsync();
        if (_products.Count == 0) return null;

        var name = deviceName.Trim();
        // Префикс производителя снимаем — в каталоге NVIDIA хранит только модель.
        if (name.StartsWith("NVIDIA ", StringComparison.OrdinalIgnoreCase)) name = name["NVIDIA ".Length..].Trim();

        // 1. Точное совпадение — самый надёжный случай.
        var exact = _products.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;

        // 2. Каталожное имя — префикс устройства («GeForce RTX 3060 Ti» ⇒ «GeForce RTX 3060»).
        var prefix = _products
            .Where(p => name.StartsWith(p.Name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Name.Length)
            .FirstOrDefault();
        // Ordering by length makes the longest matching catalogue name win. A more specific model
        // therefore beats a shorter name that is also a prefix.
        if (prefix is not null) return prefix;

        // 3. Любое вложение — для портативных вариантов и нестандартных записей устройства.
        return _products
            .Where(p => name.Contains(p.Name, StringComparison.OrdinalIgnoreCase) ||
                        p.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Name.Length)
            .FirstOrDefault();
    }

    /// <summary>
/// Асинхронно загружает список продуктов NVIDIA с сервера
/// </summary>
/// <returns>Список продуктов NVIDIA</returns>
    private static async Task<List<NvidiaProduct>> LoadProductsAsync()
    {
        var list = new List<NvidiaProduct>();
        try
        {
            var xml = await Http.GetStringAsync(LookupXmlUrl);
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            foreach (var node in doc.Descendants("LookupValue"))
            {
                var name = node.Element("Name")?.Value?.Trim() ?? "";
                var value = node.Element("Value")?.Value?.Trim() ?? "";
                var parent = node.Attribute("ParentID")?.Value?.Trim() ?? "";
                // Entries with no name, or with a non-integer Value or ParentID, are skipped.
                // Value becomes the pfid and ParentID the psid of the driver query.
                if (name.Length <= 0) continue;
                if (!int.TryParse(value, out var pfid)) continue;
                if (!int.TryParse(parent, out var psid)) continue;
                list.Add(new NvidiaProduct(name, pfid, psid));
            }
            LogHub.Write($"NVIDIA: загружено продуктов в каталоге: {list.Count}.");
        }
        catch (Exception ex)
        {
            LogHub.Write($"NVIDIA: не удалось загрузить каталог продуктов: {ex.Message}");
        }
        // Never throws. On failure the list comes back empty, or holding whatever was added before
        // the failure.
        return list;
    }

    /// <summary>
    /// Конвертация версии драйвера Windows в формат версии драйвера NVIDIA.
    /// </summary>
    /// <param name="windowsVersion">Версия драйвера (например, 31.0.14.2420).</param>
    /// <returns>Конвертированная версия драйвера NVIDIA.</returns>
    public static string? TryConvertToNvidiaVersion(string windowsVersion)
    {
        // Worked example: "31.0.14.2420" gives major 14 and build 2420, so nv = 4 and the result
        // is "424.20".
        var parts = windowsVersion.Trim().Split('.');
        if (parts.Length != 4) return null;
        if (!int.TryParse(parts[2], out var major)) return null;
        if (!int.TryParse(parts[3], out var build)) return null;

        // D4 pads short builds, so 849 becomes "0849". A build of 10000 or more, or a negative
        // one, gives more than four characters and is rejected below.
        var last4 = build.ToString("D4");
        if (last4.Length != 4) return null;

        // A third part below 10 gives a negative value and yields null.
        var nv = major - 10;
        if (nv < 0) return null;
        return $"{nv}{last4.Substring(0, 2)}.{last4.Substring(2)}";
    }

    /// <summary>
/// Проверяет версию на более новую
/// </summary>
/// <param name="latest">Последняя версия</param>
/// <param name="installed">Установленная версия</param>
/// <returns>true, если latest новее installed</returns>
    public static bool IsNewer(string latest, string installed)
    {
        // Only "major.minor" strings parse. Anything else, including a raw four-part Windows
        // version, reads as (0, 0), so Windows versions must be converted first.
        var a = ParseVer(latest);
        var b = ParseVer(installed);
        // The minor part is compared as an integer, so "424.5" counts as older than "424.20".
        return a.Major > b.Major || (a.Major == b.Major && a.Minor > b.Minor);
    }

    internal static (int Major, int Minor) ParseVer(string v)
    {
        var parts = v.Split('.');
        // Malformed input never throws here; it yields (0, 0).
        if (parts.Length != 2) return (0, 0);
        if (!int.TryParse(parts[0], out var major)) return (0, 0);
        if (!int.TryParse(parts[1], out var minor)) return (0, 0);
        return (major, minor);
    }

    /// <summary>
    /// Сведения об актуальном драйвере NVIDIA, полученные от сервиса поиска.
    /// </summary>
    public record NvidiaDriverInfo(string Version, string Release, string Name, string DownloadUrl, string DetailsUrl);

    /// <summary>Запись каталога продуктов NVIDIA (`lookupValueSearch.aspx?TypeID=3`).</summary>
    private sealed record NvidiaProduct(string Name, int Pfid, int Psid);
}
